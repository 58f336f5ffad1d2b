<%@ Page Language="C#" Inherits="JalraBex_OldRecording" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Old Recordings</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Button ID="Refresh" runat="server" Text="Refresh" OnClick="Refresh_Click" />
        <asp:ListView ID="ListView1" runat="server">
            <LayoutTemplate>
                <table>
                    <tr><th>Log Id</th><th>Phone No</th><th>Start Time</th><th>End Time</th><th>Status</th><th>Agent</th></tr>
                    <tr id="itemPlaceholder" runat="server" />
                </table>
            </LayoutTemplate>
            <ItemTemplate>
                <tr><td><%# Eval("Log_Id") %></td><td><%# Eval("Phone_No") %></td><td><%# Eval("Start_Time") %></td><td><%# Eval("End_Time") %></td><td><%# Eval("CallStatus") %></td><td><%# Eval("Agent_Name") %></td></tr>
            </ItemTemplate>
            <EmptyDataTemplate>No earlier calls</EmptyDataTemplate>
        </asp:ListView>
    </form>
</body>
</html>
