<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="edisnsdlgatewayresponse.aspx.cs" Inherits="ElleVia.WA.account.EDISNSDLGatewayResponse" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <title>EDIS NSDL Gateway Response</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="pnlResp" runat="server">
            <asp:GridView ID="grdResp" runat="server" />
        </asp:Panel>
    </form>
</body>
</html>
