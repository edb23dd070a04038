<%@ Page Title="产品分类" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Types.aspx.cs" Inherits="cyvaRa.Admin.Product.Types" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script src="/Res.ashx?f=/Scripts/items.js"></script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>产品分类</h3>
    <p>新分类：<input id="newTypeName" maxlength="50" /> <button type="button" onclick="typeAdd()">添加</button></p>
    <p class="error" id="typeMsg"></p>
    <table class="list" id="types"></table>
    <p id="typePager"></p>
    <script>typeKind = 'Product'; typesLoad();</script>
</asp:Content>
