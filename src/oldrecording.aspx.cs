/*
 * Shows the DataTable stored in session under "OldRec" in ListView1, binding it on first load and
 * again on each Refresh click; when that entry is missing, nothing is bound.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class JalraBex_OldRecording : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // Postbacks skip this, so only Refresh_Click rebinds after the first request.
        if (!IsPostBack)
        {
            if (Session["OldRec"] != null)
            {
                // The cast throws if the session entry holds anything other than a DataTable.
                ListView1.DataSource = (DataTable)Session["OldRec"];
                ListView1.DataBind();        
            }    
            
            }
     }
     protected void Refresh_Click(object sender, EventArgs e)
     {
         if (Session["OldRec"] != null)
         {

             ListView1.DataSource = (DataTable)Session["OldRec"];
             ListView1.DataBind();
         }
         
     }
}
