<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="cyvaRa.Admin.FriendLink.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>友情链接</h3>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <p>网站名称：<asp:TextBox ID="TextBox1" runat="server"></asp:TextBox></p>
        <p>链接地址：<asp:TextBox ID="TextBox2" runat="server" Columns="60"></asp:TextBox></p>
        <p>显示位置：<asp:TextBox ID="TextBox3" runat="server" Columns="6">-1</asp:TextBox> （数字，-1 为按添加顺序）</p>
        <p>网站图片：<asp:FileUpload ID="ImgUpload" runat="server" /> jpg、png、gif、jpeg</p>
        <p><asp:Button ID="Button2" runat="server" Text="添加" OnClick="Button1_Click" /></p>
    </form>
    <p class="error" id="errorMsg"><%= errorMsg %></p>
    <table class="list" id="links">
        <tr><th>ID</th><th>图片</th><th>名称</th><th>链接</th><th>显示位置</th><th>操作</th></tr>
        <% foreach (var f in DBView) { %><tr><td><%= f.ID %></td><td><img src="<%= Server.HtmlEncode(f.SiteLogo) %>" height="31" alt="" /></td><td><%= Server.HtmlEncode(f.FriendName) %></td><td><a href="<%= Server.HtmlEncode(f.FriendLink) %>"><%= Server.HtmlEncode(f.FriendLink) %></a></td><td><%= f.ShowIndex %></td><td><a href="Default.aspx?action=del&amp;id=<%= f.ID %>" onclick="return confirm('确定删除吗？')">删除</a></td></tr>
        <% } %>
    </table>
</asp:Content>
