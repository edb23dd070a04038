<%@ WebHandler Language="C#" CodeBehind="imageManager.ashx.cs" Class="cyvaRa.imageManager" %>
