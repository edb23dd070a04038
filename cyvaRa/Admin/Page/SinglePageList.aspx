<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="SinglePageList.aspx.cs" Inherits="cyvaRa.Admin.Page.SinglePageList" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>单页面列表</h3>
    <form id="form1" runat="server">
        <p>新页面名称：<asp:TextBox ID="TextBox1" runat="server"></asp:TextBox> <asp:Button ID="Button1" runat="server" Text="添加" OnClick="Button1_Click" /></p>
        <asp:GridView ID="GridView1" runat="server" DataSourceID="SqlDataSource1" AutoGenerateColumns="false" CssClass="list" EmptyDataText="还没有单页面。">
            <Columns>
                <asp:BoundField DataField="ID" HeaderText="ID" />
                <asp:TemplateField HeaderText="名称"><ItemTemplate><a href="SinglePage.aspx?id=<%# Eval("ID") %>"><%# Server.HtmlEncode(Convert.ToString(Eval("PageName"))) %></a></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="CreateDate" HeaderText="创建时间" DataFormatString="{0:yyyy-MM-dd HH:mm}" />
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlDataSource1" runat="server" ConnectionString="<%$ ConnectionStrings:cyvaRa_Select %>" SelectCommand="SELECT ID, PageName, CreateDate FROM yy_SinglePage ORDER BY ID"></asp:SqlDataSource>
    </form>
</asp:Content>
