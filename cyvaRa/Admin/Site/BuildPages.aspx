<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="BuildPages.aspx.cs" Inherits="cyvaRa.Admin.Site.BuildPages" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>生成网站</h3>
    <p id="skins">风格：<% foreach (var pt in pageTypes) { %><% if (pt.ID == SkinId) { %><b><%= Server.HtmlEncode(pt.Name) %></b><% } else { %><a href="BuildPages.aspx?s=<%= pt.ID %>"><%= Server.HtmlEncode(pt.Name) %></a><% } %> <% } %></p>
    <form id="form1" runat="server">
        <h4>栏目页（可生成的模板）</h4>
        <table class="list" id="pages">
            <tr><th>ID</th><th>名称</th><th>说明</th><th>生成文件</th></tr>
            <% foreach (var p in BuildPageList) { %><tr><td><%= p.ID %></td><td><%= Server.HtmlEncode(p.PageName) %></td><td><%= Server.HtmlEncode(p.Summary) %></td><td><%= Server.HtmlEncode(p.SavePath + p.ExtensionName) %></td></tr>
            <% } %>
        </table>
        <h4>详情模板</h4>
        <table class="list" id="details">
            <tr><th></th><th>ID</th><th>名称</th><th>生成文件</th></tr>
            <tr><td>新闻详情</td><td><%= Master_NewsInfo.ID %></td><td><%= Server.HtmlEncode(Master_NewsInfo.PageName) %></td><td><%= Server.HtmlEncode(Master_NewsInfo.SavePath + "{ID}" + Master_NewsInfo.ExtensionName) %></td></tr>
            <tr><td>产品详情</td><td><%= Master_ProductInfo.ID %></td><td><%= Server.HtmlEncode(Master_ProductInfo.PageName) %></td><td><%= Server.HtmlEncode(Master_ProductInfo.SavePath + "{ID}" + Master_ProductInfo.ExtensionName) %></td></tr>
        </table>
        <p><asp:Button ID="subBtn" runat="server" Text="全部生成" OnClick="subBtn_Click" /> 生成栏目页、新闻详情页和产品详情页，<a href="/Admin/Page/BuildSchedule.aspx">查看生成进度</a></p>
    </form>
</asp:Content>
