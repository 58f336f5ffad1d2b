<%@ Page Language="C#" Inherits="PreviewDialing" EnableEventValidation="false" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Preview Dialing</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" EnablePartialRendering="false" />
        <asp:HiddenField ID="HiddenField2" runat="server" />
        <asp:HiddenField ID="PreviousState" runat="server" />
        <div id="SoftwareBackColor" runat="server">
            <asp:UpdatePanel ID="UpdatePanel1" runat="server">
                <ContentTemplate>
                    <div id="ShowError" runat="server" visible="false"><asp:Label ID="ErrorMessage" runat="server" ForeColor="Red" /></div>
                    <asp:CheckBox ID="AutoRefresh" runat="server" Text="Auto Refresh" AutoPostBack="true" OnCheckedChanged="AutoRefresh_CheckedChanged" />
                    <asp:CheckBox ID="Hide_Phone_No" runat="server" Text="Hide Phone No" Enabled="false" />
                    <a href="Dashboard.aspx" target="_blank">QA Dashboard</a> | <a href="logout.aspx">Logout</a>
                    <asp:Timer ID="Timer1" runat="server" Interval="30000" Enabled="false" OnTick="Timer1_Tick" />
                    <asp:PlaceHolder ID="PlaceHolder1" runat="server" />
                    <asp:PlaceHolder ID="PlaceHolder2" runat="server" />
                    <%-- the page moves chkMasterDataOnly into its search table: its own holder keeps the view state of the controls after it in place --%>
                    <span id="MasterDataOnlyHolder" runat="server"><asp:CheckBox ID="chkMasterDataOnly" runat="server" Text="Master Data Only" /></span>
                    <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
                    <asp:Button ID="imgBtnNewLead" runat="server" Text="New Lead" OnClick="imgBtnNewLead_Click" />
                    <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
                    <asp:Panel ID="PanelAlwaysVisible" runat="server">
                        <h4>Latest Viewed</h4>
                        <asp:GridView ID="dgvLatestViewed" runat="server" AutoGenerateColumns="false">
                            <Columns>
                                <asp:TemplateField HeaderText="Open">
                                    <ItemTemplate><asp:LinkButton ID="LinkButton2" runat="server" Text="Open" OnClick="LinkButton2_click" CommandName='<%# Eval("SrNo") %>' CommandArgument='<%# Eval("Master_Id") %>' /></ItemTemplate>
                                </asp:TemplateField>
                            </Columns>
                        </asp:GridView>
                    </asp:Panel>
                    <ajaxToolkit:TabContainer ID="TabContainer1" runat="server">
                        <ajaxToolkit:TabPanel ID="TabPanel1" runat="server" HeaderText="Need To Call">
                            <asp:GridView ID="gvSearchResults" runat="server" AutoGenerateColumns="false" OnRowDataBound="gvNeedToCall_RowDataBound">
                                <Columns>
                                    <asp:TemplateField HeaderText="Open">
                                        <ItemTemplate><asp:LinkButton ID="LinkButton2" runat="server" Text="Open" OnClick="LinkButton2_click" CommandName='<%# Eval("SrNo") %>' CommandArgument='<%# Eval("Master_Id") %>' /></ItemTemplate>
                                    </asp:TemplateField>
                                </Columns>
                            </asp:GridView>
                        </ajaxToolkit:TabPanel>
                        <ajaxToolkit:TabPanel ID="TabPanel3" runat="server" HeaderText="Follow Up">
                            <asp:GridView ID="gvFollowUp" runat="server" AutoGenerateColumns="false">
                                <Columns>
                                    <asp:TemplateField HeaderText="Open">
                                        <ItemTemplate><asp:LinkButton ID="LinkButton2" runat="server" Text="Open" OnClick="LinkButton2_click" CommandName='<%# Eval("SrNo") %>' CommandArgument='<%# Eval("Master_Id") %>' /></ItemTemplate>
                                    </asp:TemplateField>
                                </Columns>
                            </asp:GridView>
                        </ajaxToolkit:TabPanel>
                    </ajaxToolkit:TabContainer>
                </ContentTemplate>
            </asp:UpdatePanel>
            <asp:UpdateProgress ID="UpdateProgress1" runat="server" AssociatedUpdatePanelID="UpdatePanel1"><ProgressTemplate></ProgressTemplate></asp:UpdateProgress>
        </div>
    </form>
    <script type="text/javascript">
        // Asks the page method for an incoming call every few seconds and opens its address once
        setInterval(function () {
            var request = new XMLHttpRequest();
            request.open("POST", "PreviewDialing.aspx/GetIncomingUrl", true);
            request.setRequestHeader("Content-Type", "application/json; charset=utf-8");
            request.onload = function () {
                var url = JSON.parse(request.responseText).d;
                var previous = document.getElementById("PreviousState");
                if (url && url != previous.value) { previous.value = url; window.open(url, "_blank"); }
            };
            request.send(JSON.stringify({ Pstate: document.getElementById("PreviousState").value }));
        }, 5000);
    </script>
</body>
</html>
