public partial class CallTransfer : MyDataPage, System.Web.SessionState.IRequiresSessionState {
    /// <summary>
    /// Inserts a blank row at the index being edited, so the row that was there moves down one;
    /// editing row 2 puts an empty row at 2 and the old row at 3. The table is first passed through
    /// UpdateDtWithGridView with the grid, so the grid's state is applied before rows shift. No
    /// EditIndex is set here.
    /// </summary>
    protected void gvSubTableComplaints_RowEditing(object sender, System.Web.UI.WebControls.GridViewEditEventArgs e) {
        // ViewState must already hold this table, or the cast yields null.
        dtTemp = ((System.Data.DataTable)(this.ViewState["dtProcessLogSubTableData"]));
        this.UpdateDtWithGridView(this.gvSubTableComplaints, dtTemp);
        System.Data.DataRow dr = dtTemp.NewRow();
        dtTemp.Rows.InsertAt(dr, e.NewEditIndex);
        // Saving the table back to ViewState keeps the added row across postbacks.
        this.ViewState["dtProcessLogSubTableData"] = dtTemp;
        this.gvSubTableComplaints.DataSource = dtTemp;
        this.gvSubTableComplaints.DataBind();
    }
    
    /// <summary>
    /// Same steps as row editing, but the blank row is appended at the end.
    /// </summary>
    protected void LinkButtonAddFieldComplaints_Click(object sender, System.EventArgs e) {
        dtTemp = ((System.Data.DataTable)(this.ViewState["dtProcessLogSubTableData"]));
        this.UpdateDtWithGridView(this.gvSubTableComplaints, dtTemp);
        System.Data.DataRow dr = dtTemp.NewRow();
        dtTemp.Rows.Add(dr);
        this.ViewState["dtProcessLogSubTableData"] = dtTemp;
        this.gvSubTableComplaints.DataSource = dtTemp;
        this.gvSubTableComplaints.DataBind();
    }
    
    /// <summary>
    /// Re-binds the grid from the table without adding rows.
    /// </summary>
    protected void Main_Disposition_SelectedIndexChanged(object sender, System.EventArgs e) {
        dtTemp = ((System.Data.DataTable)(this.ViewState["dtProcessLogSubTableData"]));
        this.UpdateDtWithGridView(this.gvSubTableComplaints, dtTemp);
        this.ViewState["dtProcessLogSubTableData"] = dtTemp;
        this.gvSubTableComplaints.DataSource = dtTemp;
        this.gvSubTableComplaints.DataBind();
    }
    
    private System.Data.DataTable dtProcessMaster_Act = new System.Data.DataTable();
    
    public System.Data.DataTable dtSubDDLDetails = new System.Data.DataTable();
    
    public System.Data.DataTable dtMailDetail = new System.Data.DataTable();
    
    public string DealerSearchProcessId = "206";
    
    public string MasterDataProcessId = "185";
    
    public string ServiceHistoryProcessId = "192";
    
    public string ComplaintHistoryProcessId = "193";
    
    public string SaleMasterDataProcessId = "182";
    
    public string ComplaintMasterIdProcessId = "184";
    
    public string DrabetixConnectPID = "237";

    /// <summary>
    /// Sorts by No_Of_Attempts, then SrNo; the spaces let it be concatenated into SQL.
    /// </summary>
    private string orderBy = " ORDER BY No_Of_Attempts,SrNo ";
}
