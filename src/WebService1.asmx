<%@ WebService Language="C#" CodeBehind="WebService1.asmx.cs" Class="FH_wsWMS.FH_wsWMS" %>
