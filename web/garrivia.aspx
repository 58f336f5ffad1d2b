<%@ Page Language="C#" Inherits="GarriVia" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Vouchers</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
        <table>
            <tr><td>Mobile No</td><td><asp:TextBox ID="MobileNo" runat="server" /></td><td>Email</td><td><asp:TextBox ID="Email" runat="server" /></td></tr>
            <tr><td>Campaign Code</td><td><asp:TextBox ID="CampaignCode" runat="server" /></td><td>External Order ID</td><td><asp:TextBox ID="ExternalOrderID" runat="server" /></td></tr>
            <tr><td>Voucher Number</td><td><asp:TextBox ID="VoucherNumber" runat="server" /></td><td></td><td><asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" /></td></tr>
        </table>
        <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundField DataField="VOUCHERNAME" HeaderText="Voucher" />
                <asp:BoundField DataField="VOUCHERNO" HeaderText="Voucher No" />
                <asp:BoundField DataField="FACEVALUE" HeaderText="Value" />
                <asp:BoundField DataField="STATUS" HeaderText="Status" />
                <asp:BoundField DataField="DATE" HeaderText="Expiry" />
                <asp:BoundField DataField="NAME" HeaderText="Name" />
                <asp:BoundField DataField="MOBILE" HeaderText="Mobile" />
                <asp:BoundField DataField="SMSSTATUS" HeaderText="SMS" />
                <asp:BoundField DataField="SMSDELIVERYDATE" HeaderText="SMS Date" />
                <asp:BoundField DataField="EMAILID" HeaderText="Email" />
                <asp:BoundField DataField="EMAILSTATUS" HeaderText="Email Status" />
                <asp:BoundField DataField="EMAILDELIVERYDATE" HeaderText="Email Date" />
                <asp:BoundField DataField="EXTERNALORDERID" HeaderText="Order" />
                <asp:BoundField DataField="PROGRAMNAME" HeaderText="Program" />
                <asp:TemplateField HeaderText="Remarks"><ItemTemplate><asp:TextBox ID="Remarks" runat="server" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="New Expiry (dd/MM/yyyy)"><ItemTemplate><asp:TextBox ID="ExpireDate" runat="server" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="Resend By">
                    <ItemTemplate>
                        <asp:DropDownList ID="Compflag" runat="server">
                            <asp:ListItem Value="">--Select--</asp:ListItem>
                            <asp:ListItem>SMS</asp:ListItem>
                            <asp:ListItem>EMAIL</asp:ListItem>
                            <asp:ListItem>BOTH</asp:ListItem>
                        </asp:DropDownList>
                    </ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField>
                    <ItemTemplate>
                        <asp:Button ID="btnExtend" runat="server" Text="Extend" ToolTip='<%# Container.DataItemIndex %>' CommandArgument='<%# Eval("VOUCHERGUID") %>' OnClick="btnPostExtendExpiryVoucher_Click" />
                        <asp:Button ID="btnInvalid" runat="server" Text="Invalidate" ToolTip='<%# Container.DataItemIndex %>' CommandArgument='<%# Eval("VOUCHERGUID") %>' OnClick="btnPostInvalidVoucher_Click" />
                        <asp:Button ID="btnResend" runat="server" Text="Resend" ToolTip='<%# Container.DataItemIndex %>' CommandArgument='<%# Eval("VOUCHERGUID") %>' OnClick="btnPostResendVoucher_Click" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
