<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="DataView.aspx.cs" Inherits="cyvaRa.Admin.Page.DataView" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>数据查看</h3>
    <form id="Form1" runat="server">
        <p><textarea id="sql" rows="6" cols="100"><%= Server.HtmlEncode(HiddenField1.Value) %></textarea></p>
        <asp:HiddenField ID="HiddenField1" runat="server" />
        <p><asp:Button ID="Button1" runat="server" Text="执行" OnClick="Button1_Click" OnClientClick="document.querySelector('input[name$=HiddenField1]').value = $id('sql').value;" /></p>
    </form>
    <p class="error" id="errorMsg"><%= Server.HtmlEncode(errorMsg) %></p>
    <table class="list" id="result">
        <tr><% foreach (System.Data.DataColumn c in dt.Columns) { %><th><%= Server.HtmlEncode(c.ColumnName) %></th><% } %></tr>
        <% foreach (System.Data.DataRow row in dt.Rows) { %><tr><% foreach (object v in row.ItemArray) { %><td><%= Server.HtmlEncode(Convert.ToString(v)) %></td><% } %></tr>
        <% } %>
    </table>
</asp:Content>
