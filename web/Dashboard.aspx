<%@ Page Language="C#" Inherits="Dashboard" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>QA Dashboard</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>QA Overall</h3>
        <asp:GridView ID="grdDashboard" runat="server" />
        <h3>QA This Month</h3>
        <asp:GridView ID="grdDashboard1" runat="server" />
        <h3>QA This Week</h3>
        <asp:GridView ID="grdDashboard2" runat="server" />
    </form>
</body>
</html>
