using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

//-----------------------------------------------------------------------------------------------------------------------------------
//--This program uses to logout USER. it first Update Crm state to logout then abondent session.
//-----------------------------------------------------------------------------------------------------------

public partial class LogOut : System.Web.UI.Page
{
    /// <summary>
    /// Runs on every request to this page, so just opening it logs the current agent out and always
    /// ends on the login page.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            FunctionClass fc = new FunctionClass();
            MyDataPage mydatapage = new MyDataPage();
            mydatapage.UpdateCRMState("Logout");
            // Read before the session is cleared because the telephony call below needs the name;
            // empty if the session has already expired.
            string Agent_Name = Convert.ToString(Session["Agent_Name"]);
            Session["Agent_Name"] = null;
            fc.ExecuteCommand("UPDATE Admin_Extention_Master SET crm_unique_id_ext=NULL,Agent_Name = NULL,Campaign_Id = NULL,Caller_Id = NULL,Called_No = NULL,Log_In_Time = NULL,Break_Name = NULL WHERE Extention_No ='" + Convert.ToString(Session["Extention_No"]).Replace("'", "''") + "'");

            DataTable dt = new DataTable();
            dt = fc.GetData("SELECT SW_Modules,TMS_IP FROM Company_Setup");
            if (fc.StringToInt(fc.EncryptString(dt.Rows[0]["SW_Modules"].ToString())) >= 1)
            {
                fc.ExecuteURLInBackground("http://" + dt.Rows[0]["TMS_IP"] + "/API/API.aspx?RequestFor=Logout" + "&Name=" + Agent_Name);
            }
            FormsAuthentication.SignOut();
            // Abandon only takes effect when the request ends, so RemoveAll empties the values
            // now.
            Session.Abandon();
            Session.RemoveAll();
        }
        catch
        {
        }
        finally
        {
            // Runs even after a failed step, so the user always lands on the login page.
            Response.Redirect("~/Login.aspx");
        }
    }
}
