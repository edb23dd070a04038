<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="GoOut.aspx.cs" Inherits="cyvaRa.GoOut" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <meta http-equiv="refresh" content="2;url=/Admin/Login.aspx" />
    <title>已退出</title>
    <link rel="stylesheet" href="/Res.ashx?f=/Styles/admin.css" />
</head>
<body>
    <form id="form1" runat="server">
        <p style="margin: 80px auto; width: 360px;">您已安全退出。<a href="/Admin/Login.aspx">重新登录</a></p>
    </form>
</body>
</html>
