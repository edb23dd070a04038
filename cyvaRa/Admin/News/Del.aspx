<%@ Page Title="删除新闻" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Del.aspx.cs" Inherits="cyvaRa.Admin.News.Del" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>正在删除新闻……<a href="Default.aspx">返回新闻列表</a></p>
</asp:Content>
