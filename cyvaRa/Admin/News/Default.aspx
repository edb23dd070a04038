<%@ Page Title="新闻列表" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="cyvaRa.Admin.News.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script src="/Res.ashx?f=/Scripts/items.js"></script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <form id="from_1" runat="server">
        <h3>新闻列表</h3>
        <p id="typeFilter">分类：<a href="Default.aspx"<%= t == 0 ? " style=\"font-weight:bold\"" : "" %>>全部</a>
            <% foreach (System.Collections.Generic.IDictionary<string, object> nt in (System.Collections.Generic.IEnumerable<object>)(object)NewTypes) { %>
            | <a href="Default.aspx?t=<%= nt["ID"] %>"<%= nt["ID"].ToString() == t.ToString() ? " style=\"font-weight:bold\"" : "" %>><%= Server.HtmlEncode((string)nt["Name"]) %></a>
            <% } %></p>
        <p><a href="Add.aspx">添加新闻</a></p>
        <table class="list" id="newsList">
            <tr><th><input type="checkbox" onclick="tickAll(this)" /></th><th>编号</th><th>标题</th><th>状态</th><th>添加时间</th><th>操作</th></tr>
            <% foreach (var item in DBList) { %>
            <tr>
                <td><input type="checkbox" class="tick" value="<%= item.ID %>" /></td>
                <td><%= item.ID %></td>
                <td><%= Server.HtmlEncode(item.Title) %></td>
                <td><%= item.IsShow == 1 ? "显示" : "隐藏" %></td>
                <td><%= item.CreateDate.ToString("yyyy-MM-dd HH:mm") %></td>
                <td><a href="Edit.aspx?id=<%= item.ID %>">编辑</a> <a href="Del.aspx?id=<%= item.ID %>" onclick="return confirm('确定删除这条新闻？')">删除</a></td>
            </tr>
            <% } %>
            <% if (DBList.Count == 0) { %><tr><td colspan="6">暂无新闻</td></tr><% } %>
        </table>
        <asp:HiddenField ID="NewsListIDs" runat="server" />
        <p><asp:LinkButton ID="Button1" runat="server" OnClick="Button1_Click1" OnClientClick="return tickDelete();">删除选中</asp:LinkButton></p>
        <p id="pager">共 <%= pageCount %> 页：
            <% for (int i = 0; i < pageCount; i++) { %><%= i == PageIndex ? "<b>" + (i + 1) + "</b>" : "<a href=\"Default.aspx?p=" + i + (t != 0 ? "&amp;t=" + t : "") + "\">" + (i + 1) + "</a>" %> <% } %></p>
    </form>
</asp:Content>
