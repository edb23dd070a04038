<%@ WebHandler Language="C#" CodeBehind="CheckCode.ashx.cs" Class="cyvaRa.CheckCode" %>
