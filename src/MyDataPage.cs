/*
 * Serves as the base for the agent pages. Each instance carries its own FunctionClass and scratch
 * fields, and wraps the CRM state procedure and the campaign lookups, which take the agent's
 * identity from the session. The short UpdateCRMState passes empty phone, unique id and direction
 * values and takes the campaign from the session; the long form is for call screens. The other
 * methods copy grid edits back into a DataTable and read per-campaign settings by ACD code.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.WebControls;

public class MyDataPage : System.Web.UI.Page
{
    public FunctionClass FunctionClassObj = new FunctionClass();
    public DataTable dtTemp = new DataTable();
    public string sqlString = "";

    // Read through HttpContext.Current: logout and GetIncomingUrl create this class outside the page cycle
    HttpSessionState CurrentSession
    {
        get { return HttpContext.Current.Session; }
    }

    public void UpdateCRMState(string state)
    {
        // A missing CampaignId in the session converts to "" and then to 0.
        UpdateCRMState(state, "", "", FunctionClassObj.StringToInt(Convert.ToString(CurrentSession["CampaignId"])), "");
    }

    public void UpdateCRMState(string state, string phoneNo, string uniqueId, int campaignId, string direction)
    {
        // Arguments are positional, so this order must match the procedure's parameter list; the
        // eighth and ninth are always '' and 0.
        FunctionClassObj.ExecuteCommand("EXEC UpdateCRMState @State,@Extention_No,@Phone_No,@Unique_Id,@Agent_Name,@Pid,@Campaign_Id,'',0,@Direction",
            new SqlParameter("@State", state),
            new SqlParameter("@Extention_No", Convert.ToString(CurrentSession["Extention_No"])),
            new SqlParameter("@Phone_No", phoneNo),
            new SqlParameter("@Unique_Id", uniqueId),
            new SqlParameter("@Agent_Name", Convert.ToString(CurrentSession["Agent_Name"])),
            new SqlParameter("@Pid", FunctionClassObj.StringToInt(Convert.ToString(CurrentSession["Pid"]))),
            new SqlParameter("@Campaign_Id", campaignId),
            new SqlParameter("@Direction", direction));
    }

    // Copies what the user typed in each grid row into the same row of the table
    public void UpdateDtWithGridView(GridView gv, DataTable dt)
    {
        // Grid rows and table rows are paired by index, so both must be in the same order; surplus
        // rows on either side are ignored.
        for (int i = 0; i < gv.Rows.Count && i < dt.Rows.Count; i++)
        {
            foreach (DataColumn column in dt.Columns)
            {
                // A control is found by the column's name, so only controls whose ID equals a
                // column name are copied; the other columns keep their values.
                object control = gv.Rows[i].FindControl(column.ColumnName);
                object value = null;
                if (control is TextBox)
                    value = ((TextBox)control).Text;
                else if (control is DropDownList)
                    value = ((DropDownList)control).SelectedValue;
                else if (control is CheckBox)
                    value = ((CheckBox)control).Checked;
                if (value != null)
                    dt.Rows[i][column] = value.ToString() == "" ? DBNull.Value : value;
            }
        }
    }

    public string getCampaignId(string acdCode, string pid)
    {
        return FunctionClassObj.ExecuteScalarString("SELECT TOP 1 Campaign_Id FROM Campaign_Master WHERE ACD_Code = @ACD_Code AND Process_Id = @Pid",
            new SqlParameter("@ACD_Code", acdCode), new SqlParameter("@Pid", FunctionClassObj.StringToInt(pid)));
    }

    public string getCustomURLFromCampaign(string acdCode)
    {
        return FunctionClassObj.ExecuteScalarString("SELECT TOP 1 Custom_URL FROM Campaign_Master WHERE ACD_Code = @ACD_Code", new SqlParameter("@ACD_Code", acdCode));
    }

    public bool isOpenCustomizeURLOnly(string acdCode)
    {
        // Only a stored 1 counts as true; NULL, 0 and a missing campaign all give false.
        return FunctionClassObj.ExecuteScalar("SELECT TOP 1 ISNULL(Open_Customize_URL_Only,0) FROM Campaign_Master WHERE ACD_Code = @ACD_Code", new SqlParameter("@ACD_Code", acdCode)) == 1;
    }
}
