public partial class GarriVia
{
    protected global::System.Web.UI.WebControls.TextBox MobileNo;
    protected global::System.Web.UI.WebControls.TextBox Email;
    protected global::System.Web.UI.WebControls.TextBox CampaignCode;
    protected global::System.Web.UI.WebControls.TextBox ExternalOrderID;
    protected global::System.Web.UI.WebControls.TextBox VoucherNumber;
    protected global::System.Web.UI.WebControls.GridView GridView1;
}
