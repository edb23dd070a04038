<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Builder.aspx.cs" Inherits="cyvaRa.Admin.Page.Builder" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>生成页面</h3>
    <form id="form1" runat="server"><asp:HiddenField ID="HiddenField1" runat="server" /></form>
    <p id="msg">模板 <%= PageID %><%= DataID > 0 ? "（数据 " + DataID + "）" : "" %> 已加入生成队列。</p>
    <p><a href="BuildSchedule.aspx">查看生成进度</a> | <a href="Default.aspx">返回模板列表</a></p>
</asp:Content>
