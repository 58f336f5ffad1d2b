/*
 * Sets up a call-transfer page for an agent: on first load it fills labels from session and query
 * string, binds dispositions and an empty complaints grid, loads the customer's earlier calls, and
 * builds a hyphen-joined name in lblUniqueId. Later clicks read those labels back, so they depend
 * on that first-load setup having run. The dial and conference buttons look up a phone number in
 * the address book by matching the contact person to the campaign name. Dial buttons pass the
 * number to UpdateCRMState, while conference buttons only flag the agent's extension with a CONF
 * command.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Net.Mail;
public partial class CallTransfer : MyDataPage
{

    protected void Page_Load(object sender, EventArgs e)
    {
        // Setup runs only on the first request; on postbacks the labels keep their values, which
        // the click handlers read.
        if (!IsPostBack)
        {
            int pid = FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"]));
            lblagentName.Text = Convert.ToString(Session["Agent_Name"]);
            txtExtensionNo.Text = Convert.ToString(Session["Extention_No"]);
            lblprocessid.Text = pid.ToString();
            lblProcessName.Text = FunctionClassObj.ExecuteScalarString("SELECT Process_Name FROM Process WHERE PID = @Pid", new SqlParameter("@Pid", pid));
            // A Campaign_Id in the query string takes priority over the session value.
            lblCampaignId.Text = Request.QueryString["Campaign_Id"] ?? Convert.ToString(Session["CampaignId"]);
            // Without MasterId the page uses "0", and the master lookup in GetFileName then
            // matches that value.
            Master_Id.Text = Request.QueryString["MasterId"] ?? "0";
            FunctionClassObj.BindDropDown(ref Main_Disposition, "SELECT Call_Status, Call_Status FROM CallStatus WHERE Pid = @Pid ORDER BY 1", new SqlParameter("@Pid", pid));

            // An empty two-column table is kept in ViewState under this key so it survives
            // postbacks, and it is bound at once so the grid shows no rows.
            dtTemp = new DataTable();
            dtTemp.Columns.Add("Complaint_Type");
            dtTemp.Columns.Add("Complaint_Details");
            ViewState["dtProcessLogSubTableData"] = dtTemp;
            gvSubTableComplaints.DataSource = dtTemp;
            gvSubTableComplaints.DataBind();

            // The customer's earlier calls, shown by JalraBex/OldRecording.aspx
            Session["OldRec"] = FunctionClassObj.GetData("SELECT Log_Id, Phone_No, Start_Time, End_Time, CallStatus, Agent_Name FROM Process_" + pid + "_Log WHERE Master_Id = @Master_Id ORDER BY Log_Id DESC",
                new SqlParameter("@Master_Id", FunctionClassObj.StringToInt(Master_Id.Text)));
            GetFileName();
        }
    }

    /// <summary>
    /// Builds lblUniqueId by appending parts, each with spaces turned into hyphens and joined by
    /// "-": agent, process and campaign names as the Process flags allow, then the non-empty
    /// master-record fields marked Add_In_Wave_File. For example, agent "Ann Lee", process "Sales"
    /// and a field value "12 B" give "Ann-Lee-Sales-12-B". It appends to the label's current text,
    /// so it is called only once, on first load.
    /// </summary>
    public void GetFileName()
    {
        lblCampaignName.Text = FunctionClassObj.ExecuteScalarString("SELECT Campaign_Name FROM Campaign_Master WHERE Campaign_Id = " + FunctionClassObj.StringToInt(lblCampaignId.Text));

        DataTable dtProcess = FunctionClassObj.GetData("SELECT Process_Name,WaveFile_With_AgentName ,WaveFile_With_ProcessName,WaveFile_With_CampaignName FROM Process Where pid =" + Convert.ToString(Session["pid"]));

        // Reads the one master record for this customer; its columns are looked up below by the
        // names listed in Process_Master.
        sqlString = "SELECT TOP 1 * FROM Process_" + FunctionClassObj.StringToInt(lblprocessid.Text) + "_Master WHERE Master_Id = '" + Master_Id.Text.Replace("'", "''") + "'";
        dtProcessMaster_Act = FunctionClassObj.GetData(sqlString);

        // With no Process row for this pid, no name parts are added.
        if (dtProcess.Rows.Count > 0)
        {
            if (Convert.ToBoolean(dtProcess.Rows[0]["WaveFile_With_AgentName"]))
            {
                lblUniqueId.Text += lblagentName.Text.Replace(" ", "-");
                
            }


            if (Convert.ToBoolean(dtProcess.Rows[0]["WaveFile_With_ProcessName"]))
            {
                // A hyphen is added only when something is already in the label, so the result
                // never starts with "-".
                if (lblUniqueId.Text != "")
                {
                    lblUniqueId.Text += "-" + lblProcessName.Text.Replace(" ", "-");
                }
                else
                {
                    lblUniqueId.Text += lblProcessName.Text.Replace(" ", "-");
                }
            }

            if (Convert.ToBoolean(dtProcess.Rows[0]["WaveFile_With_CampaignName"]))
            {
                if (lblUniqueId.Text != "")
                {
                    lblUniqueId.Text += "-" + lblCampaignName.Text.Replace(" ", "-");
                }
                else
                {
                    lblUniqueId.Text += lblCampaignName.Text.Replace(" ", "-");
                }
            }
        }

        DataTable dtProcessMaster_Field = FunctionClassObj.GetData("SELECT Field_Name FROM Process_Master WHERE Add_In_Wave_File=1 AND PID=" + Convert.ToString(Session["pid"]) + "");
        // The loop stops at once if the master record is missing, so no field values are added
        // then.
        for (int p = 0; dtProcessMaster_Act.Rows.Count > 0 && dtProcessMaster_Field.Rows.Count > p; p++)
        {
            // Empty field values are skipped, so they add no extra hyphens.
            if (dtProcessMaster_Act.Rows[0][dtProcessMaster_Field.Rows[p]["Field_Name"].ToString()].ToString() != "")
            {
                if (lblUniqueId.Text != "")
                {
                    lblUniqueId.Text += "-" + dtProcessMaster_Act.Rows[0][dtProcessMaster_Field.Rows[p]["Field_Name"].ToString()].ToString().Replace(" ", "-");
                }
                else
                {
                    lblUniqueId.Text += dtProcessMaster_Act.Rows[0][dtProcessMaster_Field.Rows[p]["Field_Name"].ToString()].ToString().Replace(" ", "-");
                }
            }

        }
        lblUniqueId.Text = lblUniqueId.Text ?? "";

       
    }

    protected void ddlSubDisposition_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Registers ShowHide() to run in the browser after this postback.
        ScriptManager.RegisterClientScriptBlock(this, GetType(), "subdisp", "ShowHide();", true);
    }

  /// <summary>
  /// Takes the newest address-book number (highest auto_e_no) for the campaign name, but only
  /// checks that one exists; the number itself is not used.
  /// </summary>
  protected void imgConf1_Click(object sender, EventArgs e)
    {
        string phn = FunctionClassObj.ExecuteScalarString("select top 1 Phone_No from Address_Book_Master JOIN Address_Book_Detail ON Address_Book_Master.Ad_Id= Address_Book_Detail.Ad_Id WHERE Contact_Pers='"+lblCampaignName.Text.Replace("'", "''")+ "' ORDER BY auto_e_no desc");
        if (phn != "")
        {
            FunctionClassObj.ExecuteCommand("UPDATE Admin_Extention_Master SET pbx_command = 'CONF' WHERE Extention_No = '" + txtExtensionNo.Text.Replace("'", "''") + "'");
        }
    }
  /// <summary>
  /// Dials the same newest number as imgConf1 through UpdateCRMState as a manual outbound call.
  /// </summary>
  protected void btn_Dial1_Click(object sender, EventArgs e)
    {
        string phn = FunctionClassObj.ExecuteScalarString("select top 1 Phone_No from Address_Book_Master JOIN Address_Book_Detail ON Address_Book_Master.Ad_Id= Address_Book_Detail.Ad_Id WHERE Contact_Pers='"+lblCampaignName.Text.Replace("'", "''")+"' ORDER BY auto_e_no desc");
        if (phn!="")
             UpdateCRMState("Manual", phn, lblUniqueId.Text, FunctionClassObj.StringToInt(lblCampaignId.Text), "Out");
    }


 /// <summary>
 /// Like imgConf1, but finds the oldest matching entry (lowest auto_e_no).
 /// </summary>
 protected void imgConf2_Click(object sender, EventArgs e)
 {
        string phn = FunctionClassObj.ExecuteScalarString("select top 1 Phone_No from Address_Book_Master JOIN Address_Book_Detail ON Address_Book_Master.Ad_Id= Address_Book_Detail.Ad_Id WHERE Contact_Pers='"+ lblCampaignName.Text.Replace("'", "''") + "' ORDER BY auto_e_no asc");
        if (phn != "")
        {
            FunctionClassObj.ExecuteCommand("UPDATE Admin_Extention_Master SET pbx_command = 'CONF' WHERE Extention_No = '" + txtExtensionNo.Text.Replace("'", "''") + "'");
           }
 }
 /// <summary>
 /// Dials the oldest matching number; nothing happens when no entry matches.
 /// </summary>
 protected void btn_Dial2_Click(object sender, EventArgs e)
    {
        string phn = FunctionClassObj.ExecuteScalarString("select top 1 Phone_No from Address_Book_Master JOIN Address_Book_Detail ON Address_Book_Master.Ad_Id= Address_Book_Detail.Ad_Id WHERE Contact_Pers='" + lblCampaignName.Text.Replace("'", "''")+ "' ORDER BY auto_e_no asc");
        if (phn != "")
             UpdateCRMState("Manual", phn, lblUniqueId.Text, FunctionClassObj.StringToInt(lblCampaignId.Text), "Out");
    }

}
