/*
 * On the first request, when the session holds an agent name, fills three grids from three stored
 * procedures, each called with that name as its only argument.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class Dashboard : MyDataPage
{
    protected GridView grdDashboard;
    protected GridView grdDashboard1;
    protected GridView grdDashboard2;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Postbacks skip the queries, so the grids are bound only on the first request.
        if (!Page.IsPostBack)
        {
            // Without an agent name, nothing is bound and the grids render empty.
            if (Session["Agent_Name"] != null)
            {
                // Doubling single quotes keeps a name like O'Neil inside the string literal as
                // O''Neil.
                DataTable dt = FunctionClassObj.GetData("exec GET_QA_DASHBOARD '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
                grdDashboard.DataSource = dt;
                grdDashboard.DataBind();
                DataTable dt1 = FunctionClassObj.GetData("exec get_QA_Dashboard_Month '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
                grdDashboard1.DataSource = dt1;
                grdDashboard1.DataBind(); DataTable dt2 = FunctionClassObj.GetData("exec get_QA_Dashboard_week '" + Session["Agent_Name"].ToString().Replace("'", "''") + "' ");
                grdDashboard2.DataSource = dt2;
                grdDashboard2.DataBind();
            }
        }
    }
}
