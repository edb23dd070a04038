<%@ Page Title="删除产品" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Del.aspx.cs" Inherits="cyvaRa.Admin.Product.Del" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>正在删除产品……<a href="Default.aspx">返回产品列表</a></p>
</asp:Content>
