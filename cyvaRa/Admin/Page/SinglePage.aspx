<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="SinglePage.aspx.cs" Inherits="cyvaRa.Admin.Page.SinglePage" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>编辑单页面 <small id="pageName"><%= Server.HtmlEncode(_PageName) %></small></h3>
    <form id="form1" runat="server">
        <asp:HiddenField ID="newsid" runat="server" />
        <p><asp:TextBox ID="Info" runat="server" TextMode="MultiLine" Rows="20" Columns="100"></asp:TextBox></p>
        <p><asp:Button ID="subBtn" runat="server" Text="保存" OnClick="subBtn_Click" /> <a href="SinglePageList.aspx">返回单页面列表</a></p>
    </form>
    <p class="error" id="errorMsg"><%= errorMsg %></p>
</asp:Content>
