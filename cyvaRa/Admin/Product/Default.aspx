<%@ Page Title="产品列表" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="cyvaRa.Admin.Product.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script src="/Res.ashx?f=/Scripts/items.js"></script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <form id="from_1" runat="server">
        <h3>产品列表</h3>
        <ul id="typeFilter"><li><a href="Default.aspx">全部</a></li><%= PctTypes.ToString() %></ul>
        <p><a href="Add.aspx">添加产品</a></p>
        <table class="list" id="productList">
            <tr><th><input type="checkbox" onclick="tickAll(this)" /></th><th>编号</th><th>名称</th><th>价格</th><th>状态</th><th>添加时间</th><th>操作</th></tr>
            <% foreach (var item in DBList) { %>
            <tr>
                <td><input type="checkbox" class="tick" value="<%= item.ID %>" /></td>
                <td><%= item.ID %></td>
                <td><%= Server.HtmlEncode(item.Title) %></td>
                <td><%= item.Price.ToString("0.00") %></td>
                <td><%= item.IsShow == 1 ? "上架" : "下架" %></td>
                <td><%= item.CreateDate.ToString("yyyy-MM-dd HH:mm") %></td>
                <td><a href="Edit.aspx?id=<%= item.ID %>">编辑</a> <a href="Del.aspx?id=<%= item.ID %>" onclick="return confirm('确定删除这个产品？')">删除</a></td>
            </tr>
            <% } %>
            <% if (DBList.Count == 0) { %><tr><td colspan="7">暂无产品</td></tr><% } %>
        </table>
        <asp:HiddenField ID="ProductListIDs" runat="server" />
        <p><asp:LinkButton ID="LinkButton1" runat="server" OnClick="Button1_Click1" OnClientClick="return tickDelete();">删除选中</asp:LinkButton></p>
        <p id="pager">共 <%= pageCount %> 页：
            <% for (int i = 0; i < pageCount; i++) { %><%= i == PageIndex ? "<b>" + (i + 1) + "</b>" : "<a href=\"Default.aspx?p=" + i + (t != 0 ? "&amp;t=" + t : "") + "\">" + (i + 1) + "</a>" %> <% } %></p>
    </form>
</asp:Content>
