/*
 * Keeps an ordered list of steps, each with a field name and description, in a DataTable held in
 * ViewState under "Master_Table_Sub" and shown in gvSubMaster. Each handler reads the table back
 * and passes it with the grid to UpdateDtWithGridView. It then changes rows, renumbers or re-sorts
 * Order_No, rebinds the grid and stores the table again. Order_No is kept as 1 to n in row order,
 * which the up and down moves rely on.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;


public partial class cp_ProcessCreation : MyDataPage, System.Web.SessionState.IRequiresSessionState
{
    protected GridView gvSubMaster;
    private DataTable dtSubTable1 = new DataTable();
    private DataTable dtSMS = new DataTable();
    private DataTable dtEmail = new DataTable();

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // The starting steps: one empty step, numbered 1
            dtTemp = new DataTable();
            dtTemp.Columns.Add("Order_No", typeof(int));
            dtTemp.Columns.Add("Field_Name");
            dtTemp.Columns.Add("Field_Description");
            dtTemp.Rows.Add(1);
            // Later postbacks read the table from ViewState, not from the grid's data source, so
            // it has to be saved here on the first load.
            ViewState["Master_Table_Sub"] = dtTemp;
            gvSubMaster.DataSource = dtTemp;
            gvSubMaster.DataBind();
        }
    }

    protected void gvSubMaster_RowDeleting(object sender, GridViewDeleteEventArgs e)
    {
        dtTemp = (DataTable)ViewState["Master_Table_Sub"];
        UpdateDtWithGridView(gvSubMaster, dtTemp);
        dtTemp.Rows.RemoveAt(e.RowIndex);
        dtTemp.AcceptChanges();


        // Renumbers after the removal, so deleting the second of three rows leaves Order_No 1 and
        // 2.
        for (int i = 0; i < dtTemp.Rows.Count; i++)
        {
            dtTemp.Rows[i]["Order_No"] = i + 1;
        }
        dtTemp.AcceptChanges();
       
        gvSubMaster.DataSource = dtTemp;
        gvSubMaster.DataBind();
        ViewState["Master_Table_Sub"] = dtTemp;
    }
    protected void gvSubMaster_RowEditing(object sender, GridViewEditEventArgs e)
    {
        dtTemp = (DataTable)ViewState["Master_Table_Sub"];
        UpdateDtWithGridView(gvSubMaster, dtTemp);

        // The edit command inserts an empty row at the clicked row's index instead of editing that
        // row. Setting e.Cancel below keeps the grid out of edit mode.
        DataRow row = dtTemp.NewRow();
        dtTemp.Rows.InsertAt(row, e.NewEditIndex);


        for (int i = 0; i < dtTemp.Rows.Count; i++)
        {
            dtTemp.Rows[i]["Order_No"] = i + 1;
        }
        dtTemp.AcceptChanges();

        gvSubMaster.DataSource = dtTemp;
        gvSubMaster.DataBind();
        ViewState["Master_Table_Sub"] = dtTemp;
        e.Cancel = true;
    }


    protected void gvSubMaster_RowDataBound(object sender, GridViewRowEventArgs e)
    {
    }
    protected void lnkUpDownsubMaster_Click(object sender, EventArgs e)
    {
        LinkButton linkButton = (LinkButton)sender;
        dtTemp = (DataTable)ViewState["Master_Table_Sub"];
        UpdateDtWithGridView(gvSubMaster, dtTemp);
        int orderNo = FunctionClassObj.StringToInt(linkButton.CommandArgument);
        if (linkButton.Text == "UP")
        {
            // Row 1 has no row above it, and i - 1 would be -1.
            if (orderNo <= 1)
                return;

            for (int i = 0; i < dtTemp.Rows.Count; i++)
            {
                if (FunctionClassObj.StringToInt(dtTemp.Rows[i]["Order_No"].ToString()) == orderNo)
                {
                    // Swaps numbers with the previous row, which holds orderNo - 1 only while rows
                    // stay in Order_No order. For orderNo 3, this row gets 2 and the row above
                    // gets 3.
                    dtTemp.Rows[i]["Order_No"] = orderNo - 1;
                    dtTemp.Rows[i - 1]["Order_No"] = orderNo;
                    dtTemp.AcceptChanges();
                    break;
                }
            }
        }
        else
        {
            // The last row has no row below it to swap with, and i + 1 would be past the end.
            if (orderNo >= dtTemp.Rows.Count)
                return;

            for (int i = 0; i < dtTemp.Rows.Count; i++)
            {
                if (FunctionClassObj.StringToInt(dtTemp.Rows[i]["Order_No"].ToString()) == orderNo)
                {
                    dtTemp.Rows[i]["Order_No"] = orderNo + 1;
                    dtTemp.Rows[i + 1]["Order_No"] = orderNo;
                    dtTemp.AcceptChanges();
                    break;
                }
            }
        }

        // Sorting turns the swapped numbers into the new row order.
        dtTemp = FunctionClassObj.SortDataTable(dtTemp, "Order_No");
        ViewState["Master_Table_Sub"] = dtTemp;

        gvSubMaster.DataSource = dtTemp;
        gvSubMaster.DataBind();
    }


    protected void LinkButtonAddsubMasterTable_Click(object sender, EventArgs e)
    {
        dtTemp = (DataTable)ViewState["Master_Table_Sub"];
        UpdateDtWithGridView(gvSubMaster, dtTemp);
        DataRow row = dtTemp.NewRow();
        // New rows go at the end and get the next number from the loop below.
        dtTemp.Rows.Add(row);


        for (int i = 0; i < dtTemp.Rows.Count; i++)
        {
            dtTemp.Rows[i]["Order_No"] = i + 1;
        }
        dtTemp.AcceptChanges();
        gvSubMaster.DataSource = dtTemp;
        gvSubMaster.DataBind();
        ViewState["Master_Table_Sub"] = dtTemp;
    }
}
