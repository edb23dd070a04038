<%@ WebService Language="C#" CodeBehind="SiteService.asmx.cs" Class="cyvaRa.Services.SiteService" %>
