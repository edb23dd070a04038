<%@ WebHandler Language="C#" CodeBehind="imageUp.ashx.cs" Class="cyvaRa.imageUp" %>
