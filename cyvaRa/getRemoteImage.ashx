<%@ WebHandler Language="C#" CodeBehind="getRemoteImage.ashx.cs" Class="cyvaRa.getRemoteImage" %>
