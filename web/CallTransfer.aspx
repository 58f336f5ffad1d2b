<%@ Page Language="C#" Inherits="CallTransfer" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Customer</title>
    <script type="text/javascript">
        // Shows the complaints when a sub-disposition is chosen, hides them otherwise
        function ShowHide() {
            if (document.readyState == "loading") {
                document.addEventListener("DOMContentLoaded", ShowHide);
                return;
            }
            document.getElementById("divComplaints").style.display = document.getElementById("ddlSubDisposition").selectedIndex > 0 ? "block" : "none";
        }
        ShowHide();
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
        <table>
            <tr><td>Agent</td><td><asp:Label ID="lblagentName" runat="server" /></td><td>Extension</td><td><asp:TextBox ID="txtExtensionNo" runat="server" ReadOnly="true" /></td></tr>
            <tr><td>Process</td><td><asp:Label ID="lblprocessid" runat="server" /> <asp:Label ID="lblProcessName" runat="server" /></td><td>Campaign</td><td><asp:Label ID="lblCampaignId" runat="server" /> <asp:Label ID="lblCampaignName" runat="server" /></td></tr>
            <tr><td>Master Id</td><td><asp:Label ID="Master_Id" runat="server" /></td><td>Recording file</td><td><asp:Label ID="lblUniqueId" runat="server" /></td></tr>
        </table>
        <asp:Button ID="btn_Dial1" runat="server" Text="Dial 1" OnClick="btn_Dial1_Click" />
        <asp:Button ID="imgConf1" runat="server" Text="Conf 1" OnClick="imgConf1_Click" />
        <asp:Button ID="btn_Dial2" runat="server" Text="Dial 2" OnClick="btn_Dial2_Click" />
        <asp:Button ID="imgConf2" runat="server" Text="Conf 2" OnClick="imgConf2_Click" />
        <a href="JalraBex/OldRecording.aspx" target="_blank">Old Recordings</a>
        <p>
            Disposition <asp:DropDownList ID="Main_Disposition" runat="server" AutoPostBack="true" OnSelectedIndexChanged="Main_Disposition_SelectedIndexChanged" />
            Sub Disposition
            <asp:DropDownList ID="ddlSubDisposition" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSubDisposition_SelectedIndexChanged">
                <asp:ListItem Value="">--Select--</asp:ListItem>
                <asp:ListItem>Product Complaint</asp:ListItem>
                <asp:ListItem>Service Complaint</asp:ListItem>
            </asp:DropDownList>
        </p>
        <div id="divComplaints">
            <asp:GridView ID="gvSubTableComplaints" runat="server" AutoGenerateColumns="false" OnRowEditing="gvSubTableComplaints_RowEditing">
                <Columns>
                    <asp:TemplateField HeaderText="Complaint Type"><ItemTemplate><asp:TextBox ID="Complaint_Type" runat="server" Text='<%# Eval("Complaint_Type") %>' /></ItemTemplate></asp:TemplateField>
                    <asp:TemplateField HeaderText="Details"><ItemTemplate><asp:TextBox ID="Complaint_Details" runat="server" Text='<%# Eval("Complaint_Details") %>' /></ItemTemplate></asp:TemplateField>
                    <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lnkInsert" runat="server" CommandName="Edit" Text="Insert Above" /></ItemTemplate></asp:TemplateField>
                </Columns>
            </asp:GridView>
            <asp:LinkButton ID="LinkButtonAddFieldComplaints" runat="server" Text="Add Complaint" OnClick="LinkButtonAddFieldComplaints_Click" />
        </div>
    </form>
</body>
</html>
