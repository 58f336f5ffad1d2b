<%@ Page Language="C#" Inherits="Login" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Login</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>Agent Login</h2>
        <table>
            <tr><td>Agent Name</td><td><asp:TextBox ID="txtAgentName" runat="server" /></td></tr>
            <tr><td>Extension No</td><td><asp:TextBox ID="txtExtensionNo" runat="server" /></td></tr>
            <tr><td>Campaign</td><td><asp:DropDownList ID="ddlCampaign" runat="server" /></td></tr>
        </table>
        <asp:Button ID="btnLogin" runat="server" Text="Login" OnClick="btnLogin_Click" />
        <asp:Label ID="lblMessage" runat="server" ForeColor="Red" />
    </form>
</body>
</html>
