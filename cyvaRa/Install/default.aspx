<%@ Page Title="" Language="C#" MasterPageFile="~/Install/Site1.Master" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="cyvaRa.Install.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>服务器环境检测</h3>
    <ul>
        <li id="canRead">读取权限：<%= CanRead ? "通过" : "未通过" %></li>
        <li id="canWrite">写入权限：<%= CanWrite ? "通过" : "未通过" %></li>
        <li id="stateService">ASP.NET 状态服务：<%= aspnet_stateIsStarted ? "已启动" : "未启动" %></li>
    </ul>
    <h3>数据库与管理员</h3>
    <p>数据库地址：<asp:TextBox ID="dbhost" runat="server"></asp:TextBox></p>
    <p>数据库名称：<asp:TextBox ID="DBName" runat="server"></asp:TextBox></p>
    <p>数据库账号：<asp:TextBox ID="DBAccount" runat="server"></asp:TextBox></p>
    <p>数据库密码：<asp:TextBox ID="DBPWD" runat="server" TextMode="Password"></asp:TextBox></p>
    <p>管理员名称：<asp:TextBox ID="AdminName" runat="server"></asp:TextBox></p>
    <p>管理员密码：<asp:TextBox ID="AdminPWD" runat="server" TextMode="Password"></asp:TextBox></p>
    <p>管理员邮箱：<asp:TextBox ID="AdminMail" runat="server"></asp:TextBox></p>
    <p class="error" id="errorMsg"><%= ErrorMsg %></p>
    <p><asp:Button ID="Button1" runat="server" Text="开始安装" OnClick="Button1_Click" /></p>
</asp:Content>
