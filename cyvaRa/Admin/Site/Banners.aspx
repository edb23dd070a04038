<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Banners.aspx.cs" Inherits="cyvaRa.Admin.Site.Banners" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>广告管理</h3>
    <form id="form2" runat="server" enctype="multipart/form-data">
        <p>标题：<asp:TextBox ID="BannerTitle" runat="server"></asp:TextBox></p>
        <p>链接：<asp:TextBox ID="BannerHref" runat="server" Columns="60"></asp:TextBox></p>
        <p>图片：<asp:FileUpload ID="FileUpload1" runat="server" /> jpg、png、gif、jpeg</p>
        <p><asp:Button ID="Button1" runat="server" Text="添加" OnClick="Button1_Click" /></p>
    </form>
    <p class="error" id="errorMsg"><%= errorMsg %></p>
    <table class="list" id="banners">
        <tr><th>ID</th><th>图片</th><th>标题</th><th>链接</th><th>添加时间</th><th>操作</th></tr>
        <% foreach (var b in DBView) { %><tr><td><%= b.ID %></td><td><a href="<%= Server.HtmlEncode(b.ImgPath) %>"><img src="<%= Server.HtmlEncode(b.ImgPath) %>" height="60" alt="" /></a></td><td><%= Server.HtmlEncode(b.Title) %></td><td><%= Server.HtmlEncode(b.Href) %></td><td><%= b.CreateDate %></td><td><a href="Banners.aspx?action=del&amp;id=<%= b.ID %>" onclick="return confirm('确定删除吗？')">删除</a></td></tr>
        <% } %>
    </table>
</asp:Content>
