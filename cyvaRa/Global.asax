<%@ Application Codebehind="Global.asax.cs" Inherits="cyvaRa.Global" Language="C#" %>
