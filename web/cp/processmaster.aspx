<%@ Page Language="C#" Inherits="cp_ProcessCreation" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Process Creation</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Process Steps</h3>
        <asp:GridView ID="gvSubMaster" runat="server" AutoGenerateColumns="false" OnRowDeleting="gvSubMaster_RowDeleting" OnRowEditing="gvSubMaster_RowEditing" OnRowDataBound="gvSubMaster_RowDataBound">
            <Columns>
                <asp:TemplateField HeaderText="Order"><ItemTemplate><asp:Label ID="Order_No" runat="server" Text='<%# Eval("Order_No") %>' /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="Field Name"><ItemTemplate><asp:TextBox ID="Field_Name" runat="server" Text='<%# Eval("Field_Name") %>' /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="Description"><ItemTemplate><asp:TextBox ID="Field_Description" runat="server" Text='<%# Eval("Field_Description") %>' /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField>
                    <ItemTemplate>
                        <asp:LinkButton ID="lnkUp" runat="server" Text="UP" CommandArgument='<%# Eval("Order_No") %>' OnClick="lnkUpDownsubMaster_Click" />
                        <asp:LinkButton ID="lnkDown" runat="server" Text="DOWN" CommandArgument='<%# Eval("Order_No") %>' OnClick="lnkUpDownsubMaster_Click" />
                        <asp:LinkButton ID="lnkInsert" runat="server" CommandName="Edit" Text="Insert" />
                        <asp:LinkButton ID="lnkDelete" runat="server" CommandName="Delete" Text="Delete" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:LinkButton ID="LinkButtonAddsubMasterTable" runat="server" Text="Add Step" OnClick="LinkButtonAddsubMasterTable_Click" />
    </form>
</body>
</html>
