/*
 * Signs the agent in. The first load fills the campaign list, and the login click checks the name,
 * campaign and extension before writing the agent and campaign onto that extension's row. It then
 * sets the session keys the other screens read (Agent_Name, Extention_No, Pid, CampaignId,
 * lstCamapignId, CompanyName), records the "Login" CRM state and redirects to PreviewDialing.aspx.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI.WebControls;

// The start of every agent screen: signs the agent in on an extension for a campaign
public partial class Login : MyDataPage
{
    protected TextBox txtAgentName;
    protected TextBox txtExtensionNo;
    protected DropDownList ddlCampaign;
    protected Label lblMessage;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // The list is bound only on the first load, so the agent's choice survives the
            // postback from the login button.
            FunctionClassObj.BindDropDown(ref ddlCampaign, "SELECT Campaign_Id, Campaign_Name FROM Campaign_Master ORDER BY Campaign_Name");
        }
    }

    protected void btnLogin_Click(object sender, EventArgs e)
    {
        string agentName = txtAgentName.Text.Trim();
        string extentionNo = txtExtensionNo.Text.Trim();
        if (agentName == "")
        {
            lblMessage.Text = "Agent name required";
            return;
        }
        if (ddlCampaign.SelectedIndex <= 0)
        {
            lblMessage.Text = "Select a campaign";
            return;
        }
        // The extension must already exist in Admin_Extention_Master; login only updates that row
        // and never creates one.
        if (FunctionClassObj.ExecuteScalar("SELECT COUNT(*) FROM Admin_Extention_Master WHERE Extention_No = @Extention_No", new SqlParameter("@Extention_No", extentionNo)) == 0)
        {
            lblMessage.Text = "Extension not found";
            return;
        }
        int campaignId = FunctionClassObj.StringToInt(ddlCampaign.SelectedValue);
        FunctionClassObj.ExecuteCommand("UPDATE Admin_Extention_Master SET Agent_Name = @Agent_Name, Campaign_Id = @Campaign_Id, Log_In_Time = GETDATE() WHERE Extention_No = @Extention_No",
            new SqlParameter("@Agent_Name", agentName), new SqlParameter("@Campaign_Id", campaignId), new SqlParameter("@Extention_No", extentionNo));
        Session["Agent_Name"] = agentName;
        Session["Extention_No"] = extentionNo;
        // Pid comes from the chosen campaign; ExecuteScalar gives 0 for a missing row or a NULL
        // Process_Id, so the session then holds "0".
        Session["Pid"] = FunctionClassObj.ExecuteScalar("SELECT Process_Id FROM Campaign_Master WHERE Campaign_Id = @Campaign_Id", new SqlParameter("@Campaign_Id", campaignId)).ToString();
        Session["CampaignId"] = campaignId.ToString();
        Session["lstCamapignId"] = campaignId.ToString();
        Session["CompanyName"] = FunctionClassObj.ExecuteScalarString("SELECT TOP 1 Company_Name FROM Company_Setup");
        // Must run after the session keys are set, because UpdateCRMState reads the extension,
        // agent name, Pid and CampaignId from the session.
        UpdateCRMState("Login");
        Response.Redirect("PreviewDialing.aspx");
    }
}
