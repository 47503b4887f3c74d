<%@ Application Codebehind="Global.asax.cs" Inherits="ZalviDex.MvcApplication" Language="C#" %>
