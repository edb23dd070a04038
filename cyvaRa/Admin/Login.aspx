<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="cyvaRa.Admin.Login" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <title>cyvaRa 后台登录</title>
    <link rel="stylesheet" href="/Res.ashx?f=/Styles/admin.css" />
</head>
<body>
    <form id="form1" runat="server">
        <div style="width: 360px; margin: 80px auto;">
            <h3>cyvaRa 后台登录</h3>
            <div class="error" id="errorMsg"><%= errorMsg %></div>
            <p>用户名：<asp:TextBox ID="username" runat="server"></asp:TextBox></p>
            <p>密　码：<asp:TextBox ID="userpwd" runat="server" TextMode="Password"></asp:TextBox></p>
            <p>验证码：<asp:TextBox ID="checkcode" runat="server" MaxLength="4" Width="60px" autocomplete="off"></asp:TextBox>
                <img id="checkImg" src="/CheckCode.ashx" alt="验证码" title="看不清？点击换一张" style="vertical-align: middle; cursor: pointer;"
                    onclick="this.src='/CheckCode.ashx?'+new Date().getTime()" /></p>
            <p><asp:Button ID="Button1" runat="server" Text="登录" OnClick="Button1_Click" /></p>
        </div>
    </form>
</body>
</html>
