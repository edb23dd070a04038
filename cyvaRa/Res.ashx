<%@ WebHandler Language="C#" CodeBehind="Res.ashx.cs" Class="cyvaRa.Res" %>
