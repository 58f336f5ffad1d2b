public partial class CallTransfer
{
    protected global::System.Web.UI.WebControls.Label lblCampaignName;
    protected global::System.Web.UI.WebControls.Label lblCampaignId;
    protected global::System.Web.UI.WebControls.Label lblprocessid;
    protected global::System.Web.UI.WebControls.Label Master_Id;
    protected global::System.Web.UI.WebControls.Label lblUniqueId;
    protected global::System.Web.UI.WebControls.Label lblagentName;
    protected global::System.Web.UI.WebControls.Label lblProcessName;
    protected global::System.Web.UI.WebControls.TextBox txtExtensionNo;
    protected global::System.Web.UI.WebControls.GridView gvSubTableComplaints;
    protected global::System.Web.UI.WebControls.DropDownList ddlSubDisposition;
    protected global::System.Web.UI.WebControls.DropDownList Main_Disposition;
    protected global::System.Web.UI.WebControls.Button imgConf1;
    protected global::System.Web.UI.WebControls.Button imgConf2;
    protected global::System.Web.UI.WebControls.Button btn_Dial1;
    protected global::System.Web.UI.WebControls.Button btn_Dial2;
    protected global::System.Web.UI.WebControls.LinkButton LinkButtonAddFieldComplaints;
}
