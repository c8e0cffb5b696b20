<%@ Application Language="C#" CodeBehind="Global.asax.cs" Inherits="ElleVia.WA.Global" %>
