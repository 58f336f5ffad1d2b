/*
 * Runs the agent's preview-dialing screen. It lists waiting calls, follow-ups and recently viewed
 * records from sp_PreviewDialing, builds a search form from the session Pid's Process_Master and
 * Process_Log field rows, and sends the agent's entries back to the same procedure as AND
 * conditions. Page_Load rebuilds that form on every request, so the controls exist again before
 * handlers read their posted values. Parent combos refill dependent ones, a timer repeats the
 * search, and the static GetIncomingUrl picks the call screen for the extension's current caller.
 */
#pragma warning disable 1591

using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

/// <summary>
///PreviewDialing class.
///</summary>
public class PreviewDialing : global::MyDataPage, global::System.Web.SessionState.IRequiresSessionState {
    
    /// <summary>
    /// Head1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
    
    /// <summary>
    /// HiddenField2 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.HiddenField HiddenField2;
    
    /// <summary>
    /// PreviousState control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.HiddenField PreviousState;
    
    /// <summary>
    /// ScriptManager1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    
    /// <summary>
    /// AutoRefresh control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.CheckBox AutoRefresh;
    
    /// <summary>
    /// Hide_Phone_No control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.CheckBox Hide_Phone_No;
    
    /// <summary>
    /// PlaceHolder1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
    
    /// <summary>
    /// PlaceHolder2 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.PlaceHolder PlaceHolder2;
    
    /// <summary>
    /// chkMasterDataOnly control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.CheckBox chkMasterDataOnly;
    
    /// <summary>
    /// btnSearch control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.Button btnSearch;
    
    /// <summary>
    /// imgBtnNewLead control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.Button imgBtnNewLead;
    
    /// <summary>
    /// btnRefresh control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.Button btnRefresh;
    
    /// <summary>
    /// dgvLatestViewed control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.GridView dgvLatestViewed;
    
    /// <summary>
    /// PanelAlwaysVisible control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.Panel PanelAlwaysVisible;
    
    /// <summary>
    /// gvSearchResults control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.GridView gvSearchResults;
    
    /// <summary>
    /// TabPanel1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::AjaxControlToolkit.TabPanel TabPanel1;
    
    /// <summary>
    /// gvFollowUp control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.GridView gvFollowUp;
    
    /// <summary>
    /// TabPanel3 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::AjaxControlToolkit.TabPanel TabPanel3;
    
    /// <summary>
    /// TabContainer1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::AjaxControlToolkit.TabContainer TabContainer1;
    
    /// <summary>
    /// Timer1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.Timer Timer1;
    
    /// <summary>
    /// SoftwareBackColor control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl SoftwareBackColor;
    
    /// <summary>
    /// ErrorMessage control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.WebControls.Label ErrorMessage;
    
    /// <summary>
    /// ShowError control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl ShowError;
    
    /// <summary>
    /// UpdatePanel1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.UpdatePanel UpdatePanel1;
    
    /// <summary>
    /// UpdateProgress1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.UpdateProgress UpdateProgress1;
    
    /// <summary>
    /// form1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    
    /// <summary>
    /// Profile property.
    /// </summary>
    protected new global::System.Web.Profile.DefaultProfile Profile {
        get {
            // Hides Page.Profile with new and casts the request's profile to DefaultProfile.
            return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }
    
    /// <summary>
    /// ApplicationInstance property.
    /// </summary>
    protected global::ASP.global_asax ApplicationInstance {
        get {
            // Casts the running application object to ASP.global_asax; any other type throws
            // InvalidCastException.
            return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }
    
    /// <summary>
    /// TextBox1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.TextBox TextBox1;
    
    /// <summary>
    /// ListBox1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.ListBox ListBox1;
    
    /// <summary>
    /// DropDownList1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.DropDownList DropDownList1;
    
    /// <summary>
    /// CheckBox1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.CheckBox CheckBox1;
    
    /// <summary>
    /// LabelSAN control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.Label LabelSAN;
    
    /// <summary>
    /// RadioButtonList1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.RadioButtonList RadioButtonList1;
    
    /// <summary>
    /// Button1 control.
    /// </summary>
    /// <remarks>
    /// Auto-generated field.
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public global::System.Web.UI.WebControls.Button Button1;
    
    /// <summary>
    /// Runs in a fixed order. First comes the session check. On the first load only, it sets the
    /// hidden extension, the phone-hiding box, the colour and the two call lists. On every request
    /// it builds the latest-view grid and both halves of the search form, then the title.
    /// Rebuilding the form on postbacks is what lets SearchData and the combo handler find the
    /// controls and their posted values.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e) {
        try {
            if (Session["Agent_Name"] == null) {
                // With false, the response is not ended here, so the rest of this method still
                // runs without a session; anything that then throws is caught below and shown in
                // the error panel.
                Response.Redirect("login.aspx?Status=Logout", false);
            }
            if (!IsPostBack) {
                // The extension number stored at login is handed to the page through HiddenField2.
                HiddenField2.Value = Session["Extention_No"].ToString();
                // The Process setting arrives as 0 or 1, and Convert.ToBoolean maps any non-zero
                // number to true; a missing Process row also gives 0, leaving the box unchecked.
                Hide_Phone_No.Checked = Convert.ToBoolean(FunctionClassObj.ExecuteScalar("SELECT ISNULL(Hide_Phone_No,0) FROM Process WHERE Pid = " + Session["Pid"].ToString()));
                if (ViewState["SoftwareBackColor"] != null) {
                    SoftwareBackColor.Style.Add("background", ViewState["SoftwareBackColor"].ToString());
                } else {
                    // The colour is stored without its '#', so one is added; with no Process row
                    // the value is just "#". ViewState carries it across postbacks of this page.
                    ViewState["SoftwareBackColor"] = "#" + FunctionClassObj.ExecuteScalarString("SELECT Software_BackColor FROM Process WHERE Pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])));
                    SoftwareBackColor.Style.Add("background", ViewState["SoftwareBackColor"].ToString());
                }
                // getNeedToCall fills gvSearchResults, the same grid that SearchData later rebinds
                // with search results, so the first view shows the waiting list until a search
                // replaces it; getFollowUp fills gvFollowUp.
                getNeedToCall();
                getFollowUp();
            }
            // Built on every request, postbacks included, because dynamic controls must be
            // recreated with the same IDs before their posted values and events can be read; the
            // click, timer and combo handlers all look them up by those IDs.
            if (Session["Pid"] != null) {
                bindLatestView();
                // A fieldsPerRow of 1 gives each field its own label row above its own control
                // row. The Process row's Font_Size sizes every label and control, and
                // ExecuteScalar turns a missing or NULL setting into 0.
                GetSearchFields(FunctionClassObj.GetData("SELECT * FROM Process_Master WHERE pid = " + Session["Pid"].ToString() + " AND Agent_Visible = 1 AND Allow_Filter = 1 ORDER BY Order_No"), 1, FunctionClassObj.ExecuteScalar("SELECT Font_Size FROM Process WHERE pid = " + Session["Pid"].ToString()));
                // Log fields go into PlaceHolder2. Unlike master fields, they are not limited to
                // Agent_Visible ones.
                GetSearchFieldsLogFields(FunctionClassObj.GetData("SELECT * FROM Process_Log WHERE Pid = " + Session["Pid"].ToString() + " AND Allow_Filter = 1 ORDER BY Order_No"), 1, FunctionClassObj.ExecuteScalar("SELECT Font_Size FROM Process WHERE pid = " + Session["Pid"].ToString()));
            }
            // Appends the company name stored at login to the page title.
            Title = Title + " " + Convert.ToString(Session["CompanyName"]);
        } catch (Exception ex) {
            // Any failure during load, such as a missing session value or a bad field definition,
            // is shown in the error panel instead of an error page.
            ShowError.Visible = true;
            ErrorMessage.Text = ex.Message;
        }
    }
    
    protected void getNeedToCall() {
        try {
            // Arguments are positional: Pid, campaign, agent name, and an action name that selects
            // what sp_PreviewDialing returns. Session keys are case-insensitive, so "Campaignid"
            // reads the "CampaignId" stored at login.
            DataTable needToCall = FunctionClassObj.GetData("sp_PreviewDialing " + Session["Pid"].ToString() + "," + Session["Campaignid"].ToString() + ",'" + Session["Agent_Name"].ToString() + "','getNeedToCall'");
            BoundField column;
            foreach (DataColumn dataColumn in needToCall.Columns) {
                // PhoneNo and SrNo stay in the table but get no grid column; every other column
                // becomes a BoundField titled with its own name, so the grid follows whatever the
                // procedure returns.
                if (dataColumn.ColumnName != "PhoneNo" && dataColumn.ColumnName != "SrNo") {
                    column = new BoundField();
                    column.DataField = dataColumn.ColumnName;
                    column.HeaderText = dataColumn.ColumnName;
                    gvSearchResults.Columns.Add(column);
                }
            }
            gvSearchResults.DataSource = needToCall;
            gvSearchResults.DataBind();
        } catch (Exception ex) {
            // A failure is shown in the error panel and the grid is left as it was.
            DisplayError("Error : " + ex.Message);
        }
    }
    
    protected void getFollowUp() {
        try {
            // Same pattern as getNeedToCall, with the getFollowUp action and gvFollowUp; the
            // result lands in the shared dtTemp field, which later loads overwrite.
            dtTemp = FunctionClassObj.GetData("sp_PreviewDialing " + Session["Pid"].ToString() + "," + Session["Campaignid"].ToString() + ",'" + Session["Agent_Name"].ToString() + "','getFollowUp'");
            BoundField column;
            foreach (DataColumn dataColumn in dtTemp.Columns) {
                if (dataColumn.ColumnName != "PhoneNo" && dataColumn.ColumnName != "SrNo") {
                    column = new BoundField();
                    column.DataField = dataColumn.ColumnName;
                    column.HeaderText = dataColumn.ColumnName;
                    gvFollowUp.Columns.Add(column);
                }
            }
            gvFollowUp.DataSource = dtTemp;
            gvFollowUp.DataBind();
        } catch (Exception ex) {
            DisplayError("Error : " + ex.Message);
        }
    }
    
    protected string getAllowFilterFields() {
        // FOR XML PATH('') joins the names of the process's filterable fields in Order_No order,
        // each with a leading comma, e.g. fields A and B give ",A,B"; SUBSTRING from 1 keeps that
        // first comma. No rows give NULL, which comes back as "". Characters such as & come back
        // XML-escaped.
        return FunctionClassObj.ExecuteScalarString("SELECT SUBSTRING((SELECT ',' + Field_Name FROM Process_Master WHERE pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " AND Allow_Filter = 1 ORDER BY Order_No FOR XML PATH('')),1,200000) AS CSV");
    }
    
    protected string getAllowFilterFieldsWithLog() {
        // Joins the master and log lists; each piece brings its own leading commas, so ",A,B" and
        // ",C" give ",A,B,C", and an empty list adds nothing.
        return FunctionClassObj.ExecuteScalarString("SELECT SUBSTRING((SELECT ',' + Field_Name FROM Process_Master WHERE pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " AND Allow_Filter = 1 ORDER BY Order_No FOR XML PATH('')),1,200000) AS CSV")
            + FunctionClassObj.ExecuteScalarString("SELECT SUBSTRING((SELECT ',' + Field_Name FROM Process_Log WHERE pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " AND Allow_Filter = 1 ORDER BY Order_No FOR XML PATH('')),1,200000) AS CSV");
    }
    
    protected void DisplayError(string Message) {
        ShowError.Visible = true;
        ErrorMessage.Text = Message;
    }
    
    /// <summary>
    /// Acts on data rows only: the first cell is right-aligned at 100 pixels and the row turns
    /// light blue under the mouse. A row whose state is exactly Alternate returns before the
    /// onmouseout handler is added, so only the other rows go back to white when the pointer
    /// leaves.
    /// </summary>
    protected void gvNeedToCall_RowDataBound(object sender, GridViewRowEventArgs e) {
        if (e.Row.RowType == DataControlRowType.DataRow) {
            TableCell firstCell = e.Row.Cells[0];
            firstCell.HorizontalAlign = HorizontalAlign.Right;
            firstCell.Width = Unit.Pixel(100);
            if (e.Row.RowState == DataControlRowState.Alternate) {
                e.Row.Attributes.Add("onmouseover", "this.style.backgroundColor='LightBlue';");
                return;
            }
            e.Row.Attributes.Add("onmouseover", "this.style.backgroundColor='LightBlue';");
            e.Row.Attributes.Add("onmouseout", "this.style.backgroundColor='#FFFFFF';");
        }
    }
    
    /// <summary>
    /// Builds the master-field search table into PlaceHolder1. It adds fixed Master ID, Phone No,
    /// an optional Branch Name, Last Disposition and Order By entries, then one entry per row of
    /// paraDt, each a label row above a control row. The control IDs are a contract with
    /// SearchData, imgBtnNewLead and the cascading handler. They find controls by
    /// Search_&lt;Field_Name&gt;, or by From_Search_ and To_Search_ for ranges, so renaming an ID
    /// here means renaming it there.
    /// </summary>
    public void GetSearchFields(DataTable paraDt, int fieldsPerRow, int Font_Size) {
        int startIndex, endIndex, rowCount;
        Table table = new Table();
        table.Style["class"] = "Search_Class";
        table.CellPadding = 1;
        table.CellSpacing = 0;
        table.BorderWidth = 0;
        TableRow controlRow = new TableRow();
        TableRow labelRow = new TableRow();
        
        TableCell cell = new TableCell();
        cell.Text = "Master ID :";
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.Font.Size = Font_Size;
        labelRow.Cells.Add(cell);
        cell = new TableCell();
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.VerticalAlign = VerticalAlign.Top;
        // TextBox1, DropDownList1, ListBox1, CheckBox1 and RadioButtonList1 are reused as scratch
        // references: each new control replaces the field's reference but stays in the cell it was
        // added to, so after the build each field points only at the last control of its kind.
        TextBox1 = new TextBox();
        // SearchData and imgBtnNewLead read this ID back for the Master_Id condition, as they read
        // Search_Phone_No for the phone.
        TextBox1.ID = "Search_Master_Id";
        TextBox1.CssClass = "Control_Round";
        TextBox1.Style["Position"] = "Static";
        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
        TextBox1.BorderStyle = BorderStyle.Solid;
        TextBox1.Font.Size = Font_Size;
        TextBox1.BorderWidth = 1;
        controlRow.Cells.Add(cell);
        cell.Controls.Add(TextBox1);
        table.Rows.Add(labelRow);
        table.Rows.Add(controlRow);
        
        controlRow = new TableRow();
        labelRow = new TableRow();
        cell = new TableCell();
        cell.Text = "Phone No :";
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.Font.Size = Font_Size;
        labelRow.Cells.Add(cell);
        cell = new TableCell();
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.VerticalAlign = VerticalAlign.Top;
        TextBox1 = new TextBox();
        TextBox1.ID = "Search_Phone_No";
        TextBox1.Style["Position"] = "Static";
        TextBox1.CssClass = "Control_Round";
        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
        TextBox1.BorderStyle = BorderStyle.Solid;
        TextBox1.Font.Size = Font_Size;
        TextBox1.BorderWidth = 1;
        controlRow.Cells.Add(cell);
        cell.Controls.Add(TextBox1);
        table.Rows.Add(labelRow);
        table.Rows.Add(controlRow);
        
        // ExecuteScalar gives 0 when no row matches, so the branch list is built only when
        // Hide_Branch_At_Agent is 0 or NULL for this Pid; the search code treats a missing
        // Search_Branch_Id as no branch filter.
        if (FunctionClassObj.ExecuteScalar("SELECT 1 FROM Process WHERE (Hide_Branch_At_Agent = 0 OR Hide_Branch_At_Agent IS NULL) AND pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"]))) == 1) {
            controlRow = new TableRow();
            labelRow = new TableRow();
            cell = new TableCell();
            cell.Text = "Branch Name :";
            cell.HorizontalAlign = HorizontalAlign.Left;
            cell.Font.Size = Font_Size;
            labelRow.Cells.Add(cell);
            cell = new TableCell();
            cell.HorizontalAlign = HorizontalAlign.Left;
            cell.VerticalAlign = VerticalAlign.Top;
            DropDownList1 = new DropDownList();
            DropDownList1.ID = "Search_Branch_Id";
            DropDownList1.Style["Position"] = "Static";
            DropDownList1.CssClass = "Control_Round";
            DropDownList1.BorderColor = System.Drawing.Color.SteelBlue;
            DropDownList1.BorderStyle = BorderStyle.Solid;
            DropDownList1.BorderWidth = 1;
            DropDownList1.Width = 140;
            DropDownList1.Font.Size = Font_Size;
            // Branch_Id becomes each item's value and Branch_Name its text.
            FunctionClassObj.BindDropDown(ref DropDownList1, "SELECT Branch_Id,Branch_Name FROM Branch_Master ORDER BY 1");
            controlRow.Cells.Add(cell);
            cell.Controls.Add(DropDownList1);
            table.Rows.Add(labelRow);
            table.Rows.Add(controlRow);
        }
        
        controlRow = new TableRow();
        labelRow = new TableRow();
        cell = new TableCell();
        cell.Text = "Last Disposition :";
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.Font.Size = Font_Size;
        labelRow.Cells.Add(cell);
        cell = new TableCell();
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.VerticalAlign = VerticalAlign.Top;
        DropDownList1 = new DropDownList();
        DropDownList1.ID = "Search_Disposition";
        DropDownList1.Style["Position"] = "Static";
        DropDownList1.CssClass = "Control_Round";
        DropDownList1.BorderColor = System.Drawing.Color.SteelBlue;
        DropDownList1.BorderStyle = BorderStyle.Solid;
        DropDownList1.BorderWidth = 1;
        DropDownList1.Width = 140;
        DropDownList1.Font.Size = Font_Size;
        // Call_Status is selected twice, so each item's value and text are the same status, which
        // SearchData compares with Disposition.
        FunctionClassObj.BindDropDown(ref DropDownList1, "SELECT Call_Status,Call_Status FROM CallStatus WHERE Pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " ORDER BY 1");
        controlRow.Cells.Add(cell);
        cell.Controls.Add(DropDownList1);
        table.Rows.Add(labelRow);
        table.Rows.Add(controlRow);
        
        controlRow = new TableRow();
        labelRow = new TableRow();
        cell = new TableCell();
        cell.Text = "Order By :";
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.Font.Size = Font_Size;
        labelRow.Cells.Add(cell);
        cell = new TableCell();
        cell.HorizontalAlign = HorizontalAlign.Left;
        cell.VerticalAlign = VerticalAlign.Top;
        DropDownList1 = new DropDownList();
        DropDownList1.ID = "Order_By";
        DropDownList1.Style["Position"] = "Static";
        DropDownList1.CssClass = "Control_Round";
        DropDownList1.BorderColor = System.Drawing.Color.SteelBlue;
        DropDownList1.BorderStyle = BorderStyle.Solid;
        DropDownList1.BorderWidth = 1;
        DropDownList1.Width = 110;
        DropDownList1.Font.Size = Font_Size;
        // Offers every filterable master field visible to the agent and every filterable log field
        // as a sort column. UNION ALL keeps a name found in both tables twice, and the chosen name
        // goes as it stands into SearchData's ORDER BY.
        FunctionClassObj.BindDropDown(ref DropDownList1, "SELECT Field_Name,Field_Name FROM Process_Master WHERE Pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " AND Agent_Visible = 1 AND Allow_Filter = 1 UNION ALL SELECT Field_Name,Field_Name FROM Process_Log WHERE pid =" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + " AND Allow_Filter = 1 ORDER BY 1");
        CheckBox1 = new CheckBox();
        CheckBox1.ID = "OrderByAscDsc";
        // The text ends in a line-break tag, so the next control starts below it; ticked means
        // DESC in SearchData.
        CheckBox1.Text = "Asc/Desc </br>";
        CheckBox1.CssClass = "chkBox";
        CheckBox1.ToolTip = "if checked then DESC else ASC";
        controlRow.Cells.Add(cell);
        cell.Controls.Add(DropDownList1);
        cell.Controls.Add(CheckBox1);
        // chkMasterDataOnly, the page's own checkbox, is moved into this generated cell on every
        // build; it keeps its ID and checked state, which SearchData and imgBtnNewLead read
        // directly.
        cell.Controls.Add(chkMasterDataOnly);
        table.Rows.Add(labelRow);
        table.Rows.Add(controlRow);
        
        // rowCount is the field count divided by fieldsPerRow, rounded up, and endIndex ends the
        // first span. With 7 fields and 3 per row, endIndex is 3 and rowCount is 7 / 3 = 2 plus 1
        // for the remainder, giving rows over indexes 0-2, 3-5 and 6. Page_Load passes 1, so each
        // field gets one row and an empty table gives none. fieldsPerRow must be at least 1, since
        // 0 makes the division throw DivideByZeroException.
        startIndex = 0;
        if (paraDt.Rows.Count < fieldsPerRow) {
            rowCount = endIndex = paraDt.Rows.Count;
        } else {
            endIndex = fieldsPerRow;
            rowCount = paraDt.Rows.Count / fieldsPerRow;
            if (paraDt.Rows.Count % fieldsPerRow != 0) {
                rowCount++;
            }
        }
        for (int row = 0; row < rowCount; row++) {
            controlRow = new TableRow();
            labelRow = new TableRow();
            for (int index = startIndex; index < endIndex; index++) {
                // Every column read here must exist in the Process_Master row. A NULL
                // Agent_Editable becomes "", which Convert.ToBoolean rejects with FormatException,
                // and a NULL By_Other_DB throws InvalidCastException. Either failure ends the
                // whole build in Page_Load's catch.
                string description = paraDt.Rows[index]["Field_Description"].ToString();
                string controlId = "Search_" + paraDt.Rows[index]["Field_Name"].ToString();
                string controlType = paraDt.Rows[index]["Control_Type"].ToString();
                int controlWidth = FunctionClassObj.StringToInt(paraDt.Rows[index]["Control_Width"].ToString());
                int controlLines = FunctionClassObj.StringToInt(paraDt.Rows[index]["Control_Lines"].ToString());
                bool agentEditable = Convert.ToBoolean(paraDt.Rows[index]["Agent_Editable"].ToString());
                string defaultValue = paraDt.Rows[index]["Default_Value"].ToString();
                string comboValue = paraDt.Rows[index]["Combo_Value"].ToString();
                string fieldType = paraDt.Rows[index]["Field_Type"].ToString();
                bool byOtherDb = Convert.ToBoolean(paraDt.Rows[index]["By_Other_DB"]);
                cell = new TableCell();
                cell.Text = description + ":";
                cell.Font.Size = Font_Size;
                cell.HorizontalAlign = HorizontalAlign.Left;
                labelRow.Cells.Add(cell);
                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Left;
                cell.VerticalAlign = VerticalAlign.Top;
                // Every control here is 150 wide whatever Control_Width says, whereas
                // GetSearchFieldsLogFields keeps Control_Width and only caps it at 150.
                controlWidth = 150;
                // Decimal fields always get a From/To pair of 50-pixel text boxes, whatever their
                // Control_Type, and no control under the plain Search_ ID; SearchData reads them
                // as From_Search_<name> and To_Search_<name>.
                if (fieldType == "Decimal") {
                    TextBox1 = new TextBox();
                    TextBox1.ID = "From_" + controlId;
                    TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                    TextBox1.BorderStyle = BorderStyle.Solid;
                    TextBox1.CssClass = "Control_Round";
                    TextBox1.BorderWidth = 1;
                    TextBox1.Width = 50;
                    TextBox1.ToolTip = "From";
                    TextBox1.Font.Size = Font_Size;
                    cell.Controls.Add(TextBox1);
                    TextBox1 = new TextBox();
                    TextBox1.ID = "To_" + controlId;
                    TextBox1.CssClass = "Control_Round";
                    TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                    TextBox1.BorderStyle = BorderStyle.Solid;
                    TextBox1.BorderWidth = 1;
                    TextBox1.Width = 50;
                    TextBox1.ToolTip = "To";
                    TextBox1.Font.Size = Font_Size;
                    cell.Controls.Add(TextBox1);
                    controlRow.Cells.Add(cell);
                } else {
                    // Control_Type must match these strings exactly, spaces and case included. An
                    // unknown type leaves an empty cell, and the search loops, which test the same
                    // strings, add no condition for it.
                    if (controlType == "Text Box") {
                        TextBox1 = new TextBox();
                        TextBox1.ID = controlId;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Width = controlWidth;
                        TextBox1.Font.Size = Font_Size;
                        cell.Controls.Add(TextBox1);
                    } else if (controlType == "Combo Box") {
                        DropDownList1 = new DropDownList();
                        DropDownList1.ID = controlId;
                        DropDownList1.Style["Position"] = "Static";
                        DropDownList1.CssClass = "Control_Round";
                        DropDownList1.BorderColor = System.Drawing.Color.SteelBlue;
                        DropDownList1.BorderStyle = BorderStyle.Solid;
                        DropDownList1.BorderWidth = 1;
                        DropDownList1.Width = 150;
                        DropDownList1.Font.Size = Font_Size;
                        // A Control_Lines value of 2 marks a parent combo: each change posts back
                        // at once, and DropDownList1_SelectedIndexChanged refills the children
                        // named in the parent's Java_Script setting. The handler is attached on
                        // every build, because event wiring on a dynamic control is not kept
                        // between requests.
                        if (controlLines == 2) {
                            DropDownList1.SelectedIndexChanged += new EventHandler(DropDownList1_SelectedIndexChanged);
                            DropDownList1.AutoPostBack = true;
                        }
                        // With By_Other_DB, the items come from a query stored in Combo_Value and
                        // bound through BindDropDown; otherwise Combo_Value is a comma-separated
                        // list.
                        if (byOtherDb) {
                            if (comboValue.Contains("@@")) {
                                // Each @@id@@ token is replaced by the quoted current text of the
                                // control with that ID, with single quotes doubled, e.g.
                                // @@Search_X@@ becomes 'ab''c' when that text box holds ab'c; for
                                // a drop-down, the selected item's text is used. When the control
                                // is not found, the lookup throws and the empty catch leaves that
                                // token unchanged.
                                string pattern = "@@.*?.@@";
                                MatchCollection matches = Regex.Matches(comboValue, pattern);
                                foreach (Match match in matches) {
                                    try {
                                        string referencedId = match.Value.Replace("@@", "");
                                        string referencedType = Page.FindControl(referencedId).GetType().ToString();
                                        if (referencedType == "System.Web.UI.WebControls.TextBox") {
                                            TextBox referencedTextBox = (TextBox)Page.FindControl(referencedId);
                                            if (referencedTextBox != null) {
                                                comboValue = comboValue.Replace(match.Value, "'" + referencedTextBox.Text.Replace("'", "''") + "'");
                                            }
                                        } else {
                                            DropDownList referencedList = (DropDownList)Page.FindControl(referencedId);
                                            comboValue = comboValue.Replace(match.Value, "'" + referencedList.SelectedItem.Text.Replace("'", "''") + "'");
                                        }
                                    } catch (Exception) {
                                    }
                                }
                            }
                            // A query containing '#' is cut down to the text between the first and
                            // second '#', and its [Condition] becomes N'', so the list is bound
                            // with an empty parent value. For example, "x#SELECT a,b FROM t WHERE
                            // c=[Condition]" binds "SELECT a,b FROM t WHERE c=N''".
                            if (comboValue.Contains("#")) {
                                string[] parts = comboValue.Split('#');
                                comboValue = parts[1].Replace("[Condition]", "N''");
                            }
                            // The query must return the value column first and the text column
                            // second; BindList adds the "--Select--" item with an empty value.
                            FunctionClassObj.BindDropDown(ref DropDownList1, comboValue);
                        } else {
                            // A static list gets a "--Select--" item with an empty value, then
                            // each comma-separated entry trimmed and used as both text and value,
                            // e.g. "A, B" gives items A and B.
                            string[] items = comboValue.Split(',');
                            DropDownList1.Items.Add("--Select--");
                            DropDownList1.Items[0].Value = "";
                            foreach (string item in items) {
                                DropDownList1.Items.Add(item.Trim());
                            }
                        }
                        cell.Controls.Add(DropDownList1);
                    } else if (controlType == "List Box") {
                        ListBox1 = new ListBox();
                        ListBox1.ID = controlId;
                        ListBox1.Style["Position"] = "Static";
                        ListBox1.CssClass = "Control_Round";
                        ListBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        ListBox1.BorderStyle = BorderStyle.Solid;
                        ListBox1.BorderWidth = 1;
                        ListBox1.Font.Size = Font_Size;
                        ListBox1.Width = controlWidth;
                        // Query-driven list boxes start with "--Select--" selected by BindListBox.
                        // Static ones add the comma-separated entries untrimmed, with no
                        // placeholder and no selection, which the search reads as no condition.
                        if (byOtherDb) {
                            FunctionClassObj.BindListBox(ref ListBox1, comboValue);
                        } else {
                            string[] items = comboValue.Split(',');
                            foreach (string item in items) {
                                ListBox1.Items.Add(item);
                            }
                        }
                        cell.Controls.Add(ListBox1);
                    } else if (controlType == "Radio Button") {
                        RadioButtonList1 = new RadioButtonList();
                        RadioButtonList1.ID = controlId;
                        RadioButtonList1.Style["Position"] = "Static";
                        RadioButtonList1.BorderColor = System.Drawing.Color.SteelBlue;
                        RadioButtonList1.BorderStyle = BorderStyle.Solid;
                        RadioButtonList1.BorderWidth = 1;
                        RadioButtonList1.Font.Size = Font_Size;
                        RadioButtonList1.Width = controlWidth;
                        // Radio items always come from Combo_Value split on commas, even when
                        // By_Other_DB is set. An empty Combo_Value still yields one blank item, so
                        // Items[0] exists. Because the first item is preselected, every radio
                        // field adds a condition to every search.
                        string[] items = comboValue.Split(',');
                        foreach (string item in items) {
                            RadioButtonList1.Items.Add(item);
                        }
                        RadioButtonList1.Items[0].Selected = true;
                        cell.Controls.Add(RadioButtonList1);
                    } else if (controlType == "Check Box") {
                        // SearchData adds a condition for a checkbox only when it is ticked,
                        // comparing the field with 'True'.
                        CheckBox1 = new CheckBox();
                        CheckBox1.ID = controlId;
                        CheckBox1.Style["Position"] = "Static";
                        CheckBox1.Font.Size = Font_Size;
                        CheckBox1.Width = controlWidth;
                        cell.Controls.Add(CheckBox1);
                    } else if (controlType == "Date Time Picker") {
                        // Date fields get From and To text boxes, each with a CalendarExtender
                        // that writes dd/MM/yyyy, and the search re-orders that text with
                        // ConvertMdy. The extenders find their boxes through TargetControlID, so
                        // these IDs and the From_/To_ box IDs must change together.
                        TextBox1 = new TextBox();
                        TextBox1.ID = "From_" + controlId;
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.ToolTip = "From " + description;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Font.Size = Font_Size;
                        TextBox1.Width = controlWidth;
                        cell.Controls.Add(TextBox1);
                        AjaxControlToolkit.CalendarExtender fromCalendar = new AjaxControlToolkit.CalendarExtender();
                        fromCalendar.ID = "From_Calender_" + controlId;
                        fromCalendar.Enabled = true;
                        fromCalendar.Format = "dd/MM/yyyy";
                        fromCalendar.TargetControlID = "From_" + controlId;
                        cell.Controls.Add(fromCalendar);
                        Label spacer = new Label();
                        spacer.Text = " ";
                        cell.Controls.Add(spacer);
                        TextBox1 = new TextBox();
                        TextBox1.ID = "To_" + controlId;
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.ToolTip = "To " + description;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Font.Size = Font_Size;
                        TextBox1.Width = controlWidth;
                        cell.Controls.Add(TextBox1);
                        AjaxControlToolkit.CalendarExtender toCalendar = new AjaxControlToolkit.CalendarExtender();
                        toCalendar.ID = "To_Calender_" + controlId;
                        toCalendar.Enabled = true;
                        toCalendar.Format = "dd/MM/yyyy";
                        toCalendar.TargetControlID = "To_" + controlId;
                        cell.Controls.Add(toCalendar);
                    }
                    // Decimal cells are added inside their own branch; every other type, an
                    // unknown one included, reaches this line.
                    controlRow.Cells.Add(cell);
                }
            }
            table.Rows.Add(labelRow);
            table.Rows.Add(controlRow);
            // Moves the window on by fieldsPerRow and clamps its end to the field count; in the
            // 7-field example the end goes 3, 6, then 7, because 6 + 3 exceeds 7.
            startIndex += fieldsPerRow;
            if (endIndex + fieldsPerRow <= paraDt.Rows.Count) {
                endIndex += fieldsPerRow;
            } else {
                endIndex = paraDt.Rows.Count;
            }
        }
        // The table is attached only once it is complete. Table, its rows and its cells are not
        // naming containers, so an ID-only FindControl call on the placeholder finds the IDs set
        // above.
        PlaceHolder1.Controls.Add(table);
    }
    
    /// <summary>
    /// Handles a change in a parent combo. The parent's Java_Script setting lists one child per
    /// line as &lt;child field&gt;#&lt;query&gt;. If the parent's By_Other_DB is false, each
    /// child's Combo_Value holds parent-child entries, and only those whose parent part equals the
    /// new value are kept, e.g. "X-1,X-2,Y-3" with X selected gives 1 and 2. Otherwise the child is
    /// requeried with the selected value, or reset to a lone placeholder when the parent is back on
    /// "--Select--".
    /// </summary>
    public void DropDownList1_SelectedIndexChanged(object sender, EventArgs e) {
        try {
            DropDownList changedList = (DropDownList)sender;
            // The field name is the control ID without Search_, which ties this lookup to the IDs
            // GetSearchFields builds; the parent's By_Other_DB decides how every child below is
            // refilled.
            string byOtherDb = FunctionClassObj.ExecuteScalarString("Select By_Other_DB FROM Process_Master Where Pid = '" + Session["Pid"].ToString() + "' AND Field_Name = '" + changedList.ID.Replace("Search_", "") + "'");
            string javaScript = FunctionClassObj.ExecuteScalarString("SELECT Java_Script FROM Process_Master WHERE Pid = '" + Session["Pid"].ToString() + "' AND Field_Name = '" + changedList.ID.Replace("Search_", "") + "'");
            // Splitting on both carriage return and line feed with RemoveEmptyEntries treats CRLF,
            // LF and blank lines alike; an empty setting gives no lines, and nothing changes.
            string[] lines = javaScript.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines) {
                string[] parts = line.Split('#');
                string comboValue = FunctionClassObj.ExecuteScalarString("SELECT Combo_Value FROM Process_Master WHERE Pid = '" + Session["Pid"].ToString() + "' AND Field_Name = '" + parts[0] + "'");
                // A child that cannot be found leaves DropDownList1 null; the next access throws,
                // and the outer catch skips every remaining line.
                DropDownList1 = (DropDownList)PlaceHolder1.FindControl("Search_" + parts[0]);
                if (!Convert.ToBoolean(byOtherDb)) {
                    string[] items = comboValue.Split(',');
                    while (DropDownList1.Items.Count > 0) {
                        DropDownList1.Items.RemoveAt(0);
                    }
                    DropDownList1.Items.Add("--Select--");
                    DropDownList1.Items[0].Value = "";
                    foreach (string item in items) {
                        string[] pair = item.Split('-');
                        // Matching is case-insensitive and trimmed on both sides. An entry without
                        // '-' is skipped unless its whole text equals the selected value, in which
                        // case pair[1] does not exist and the handler stops in its catch.
                        if (pair[0].ToLower().Trim() == changedList.SelectedValue.ToLower().Trim()) {
                            DropDownList1.Items.Add(pair[1].Trim());
                        }
                    }
                } else if (changedList.SelectedIndex != 0) {
                    string previousValue = DropDownList1.SelectedValue;
                    DropDownList1.Items.Clear();
                    DropDownList1.AppendDataBoundItems = true;
                    DropDownList1.Items.Add("--Select--");
                    DropDownList1.Items[0].Value = previousValue;
                    // [Condition] becomes N'<selected value>', and then every doubled quote in the
                    // text is collapsed to one, e.g. "WHERE p=[Condition]" with 7 selected becomes
                    // "WHERE p=N'7'", and a stored ''a'' becomes 'a'. The value used is the
                    // parent's item value, not its text.
                    string query = parts[1].Replace("[Condition]", "N'" + changedList.SelectedValue + "'").Replace("''", "'");
                    // Same @@id@@ substitution as in GetSearchFields, but without a per-token try,
                    // so a token naming a control that cannot be found throws into the outer
                    // catch.
                    if (query.Contains("@@")) {
                        string pattern = "@@.*?.@@";
                        MatchCollection matches = Regex.Matches(query, pattern);
                        foreach (Match match in matches) {
                            string referencedId = match.Value.Replace("@@", "");
                            string referencedType = Page.FindControl(referencedId).GetType().ToString();
                            if (referencedType == "System.Web.UI.WebControls.TextBox") {
                                TextBox referencedTextBox = (TextBox)Page.FindControl(referencedId);
                                if (referencedTextBox != null) {
                                    query = query.Replace(match.Value, "'" + referencedTextBox.Text.Replace("'", "''") + "'");
                                }
                            } else {
                                DropDownList referencedList = (DropDownList)Page.FindControl(referencedId);
                                query = query.Replace(match.Value, "'" + referencedList.SelectedItem.Text.Replace("'", "''") + "'");
                            }
                        }
                    }
                    // The query must return the value column first and the text column second, and
                    // fewer than two columns throw into the outer catch. The "--Select--" item
                    // inserted before DataBind survives only because AppendDataBoundItems was set
                    // above. Its value is "--Select--" rather than "", which SearchData's combo
                    // test also treats as no selection.
                    dtTemp = FunctionClassObj.GetData(query);
                    DropDownList1.Items.Clear();
                    DropDownList1.DataSource = dtTemp;
                    DropDownList1.DataTextField = dtTemp.Columns[1].ToString();
                    DropDownList1.DataValueField = dtTemp.Columns[0].ToString();
                    // A failing bind is ignored, leaving the list with whatever items it already
                    // had.
                    try {
                        DropDownList1.Items.Insert(0, "--Select--");
                        DropDownList1.Items[0].Value = "--Select--";
                        DropDownList1.DataBind();
                    } catch (Exception) {
                    }
                } else {
                    // The parent is back on the placeholder, so the child is emptied down to a
                    // lone "--Select--" with an empty value.
                    DropDownList1.Items.Clear();
                    DropDownList1.Items.Add("--Select--");
                    DropDownList1.Items[0].Value = "";
                }
            }
        } catch (Exception ex) {
            // Shows the first failure; children on later lines are not refilled.
            DisplayError("Error : " + ex.Message);
        }
    }
    
    /// <summary>
    /// Builds the Process_Log search table into PlaceHolder2, with the same label-over-control
    /// layout, row arithmetic and ID scheme as GetSearchFields but without the fixed entries.
    /// Combos here never cascade and accept no @@ tokens or '#' query form. Static combo entries
    /// are not trimmed, and Control_Width is honoured up to 150. SearchData and imgBtnNewLead read
    /// these controls from PlaceHolder2.
    /// </summary>
    public void GetSearchFieldsLogFields(DataTable paraDt, int fieldsPerRow, int Font_Size) {
        int startIndex, endIndex, rowCount;
        Table table = new Table();
        table.Style["class"] = "border";
        table.CellPadding = 1;
        table.CellSpacing = 0;
        table.BorderWidth = 0;
        TableRow controlRow = new TableRow();
        TableRow labelRow = new TableRow();
        startIndex = 0;
        // Same rounding-up arithmetic as in GetSearchFields; with the fieldsPerRow of 1 from
        // Page_Load, each log field gets its own pair of rows.
        if (paraDt.Rows.Count < fieldsPerRow) {
            rowCount = endIndex = paraDt.Rows.Count;
        } else {
            endIndex = fieldsPerRow;
            rowCount = paraDt.Rows.Count / fieldsPerRow;
            if (paraDt.Rows.Count % fieldsPerRow != 0) {
                rowCount++;
            }
        }
        TableCell cell;
        for (int row = 0; row < rowCount; row++) {
            controlRow = new TableRow();
            labelRow = new TableRow();
            for (int index = startIndex; index < endIndex; index++) {
                string description = paraDt.Rows[index]["Field_Description"].ToString();
                string controlId = "Search_" + paraDt.Rows[index]["Field_Name"].ToString();
                string controlType = paraDt.Rows[index]["Control_Type"].ToString();
                int controlWidth = FunctionClassObj.StringToInt(paraDt.Rows[index]["Control_Width"].ToString());
                int controlLines = FunctionClassObj.StringToInt(paraDt.Rows[index]["Control_Lines"].ToString());
                bool agentEditable = Convert.ToBoolean(paraDt.Rows[index]["Agent_Editable"].ToString());
                string defaultValue = paraDt.Rows[index]["Default_Value"].ToString();
                string comboValue = paraDt.Rows[index]["Combo_Value"].ToString();
                string fieldType = paraDt.Rows[index]["Field_Type"].ToString();
                // The same conversions as in GetSearchFields apply: a NULL Agent_Editable or
                // By_Other_DB throws and ends the build in Page_Load's catch.
                bool byOtherDb = Convert.ToBoolean(paraDt.Rows[index]["By_Other_DB"]);
                cell = new TableCell();
                cell.Text = description + ":";
                cell.Font.Size = Font_Size;
                cell.HorizontalAlign = HorizontalAlign.Left;
                labelRow.Cells.Add(cell);
                cell = new TableCell();
                cell.HorizontalAlign = HorizontalAlign.Left;
                cell.VerticalAlign = VerticalAlign.Top;
                // Control_Width is capped rather than replaced: 200 becomes 150 and 80 stays 80;
                // an empty or non-numeric width is 0.
                if (controlWidth > 150) {
                    controlWidth = 150;
                }
                // Decimal fields get the same From/To pair as in the master table, and the search
                // reads them back from PlaceHolder2.
                if (fieldType == "Decimal") {
                    TextBox1 = new TextBox();
                    TextBox1.ID = "From_" + controlId;
                    TextBox1.CssClass = "Control_Round";
                    TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                    TextBox1.BorderStyle = BorderStyle.Solid;
                    TextBox1.BorderWidth = 1;
                    TextBox1.Width = 50;
                    TextBox1.ToolTip = "From";
                    TextBox1.Font.Size = Font_Size;
                    cell.Controls.Add(TextBox1);
                    TextBox1 = new TextBox();
                    TextBox1.ID = "To_" + controlId;
                    TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                    TextBox1.BorderStyle = BorderStyle.Solid;
                    TextBox1.BorderWidth = 1;
                    TextBox1.Width = 50;
                    TextBox1.ToolTip = "To";
                    TextBox1.Font.Size = Font_Size;
                    cell.Controls.Add(TextBox1);
                    controlRow.Cells.Add(cell);
                } else {
                    if (controlType == "Text Box") {
                        TextBox1 = new TextBox();
                        TextBox1.ID = controlId;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Font.Size = Font_Size;
                        TextBox1.Width = controlWidth;
                        cell.Controls.Add(TextBox1);
                    } else if (controlType == "Combo Box") {
                        DropDownList1 = new DropDownList();
                        DropDownList1.ID = controlId;
                        DropDownList1.Style["Position"] = "Static";
                        DropDownList1.CssClass = "Control_Round";
                        DropDownList1.BorderColor = System.Drawing.Color.SteelBlue;
                        DropDownList1.BorderStyle = BorderStyle.Solid;
                        DropDownList1.BorderWidth = 1;
                        DropDownList1.Font.Size = Font_Size;
                        DropDownList1.Width = controlWidth;
                        // Query-driven combos get their "--Select--" placeholder from
                        // BindDropDown. Static ones add their own with an empty value, then the
                        // entries untrimmed, so "A, B" gives "A" and " B".
                        if (byOtherDb) {
                            FunctionClassObj.BindDropDown(ref DropDownList1, comboValue);
                        } else {
                            string[] items = comboValue.Split(',');
                            DropDownList1.Items.Add("--Select--");
                            DropDownList1.Items[0].Value = "";
                            foreach (string item in items) {
                                DropDownList1.Items.Add(item);
                            }
                        }
                        cell.Controls.Add(DropDownList1);
                    } else if (controlType == "List Box") {
                        ListBox1 = new ListBox();
                        ListBox1.ID = controlId;
                        ListBox1.Style["Position"] = "Static";
                        ListBox1.CssClass = "Control_Round";
                        ListBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        ListBox1.BorderStyle = BorderStyle.Solid;
                        ListBox1.BorderWidth = 1;
                        ListBox1.Font.Size = Font_Size;
                        ListBox1.Width = controlWidth;
                        if (byOtherDb) {
                            FunctionClassObj.BindListBox(ref ListBox1, comboValue);
                        } else {
                            string[] items = comboValue.Split(',');
                            foreach (string item in items) {
                                ListBox1.Items.Add(item);
                            }
                        }
                        cell.Controls.Add(ListBox1);
                    } else if (controlType == "Radio Button") {
                        RadioButtonList1 = new RadioButtonList();
                        RadioButtonList1.ID = controlId;
                        RadioButtonList1.Style["Position"] = "Static";
                        RadioButtonList1.BorderColor = System.Drawing.Color.SteelBlue;
                        RadioButtonList1.BorderStyle = BorderStyle.Solid;
                        RadioButtonList1.BorderWidth = 1;
                        RadioButtonList1.Font.Size = Font_Size;
                        RadioButtonList1.Width = controlWidth;
                        // As in the master table, the first radio item is preselected, so every
                        // log radio field adds a condition to every search.
                        string[] items = comboValue.Split(',');
                        foreach (string item in items) {
                            RadioButtonList1.Items.Add(item);
                        }
                        RadioButtonList1.Items[0].Selected = true;
                        cell.Controls.Add(RadioButtonList1);
                    } else if (controlType == "Check Box") {
                        CheckBox1 = new CheckBox();
                        CheckBox1.ID = controlId;
                        CheckBox1.Style["Position"] = "Static";
                        CheckBox1.Font.Size = Font_Size;
                        CheckBox1.Width = controlWidth;
                        cell.Controls.Add(CheckBox1);
                    } else if (controlType == "Date Time Picker") {
                        // Date fields get From/To boxes with dd/MM/yyyy calendars, under the IDs
                        // SearchData reads from PlaceHolder2.
                        TextBox1 = new TextBox();
                        TextBox1.ID = "From_" + controlId;
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.ToolTip = "From " + description;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Font.Size = Font_Size;
                        TextBox1.Width = controlWidth;
                        cell.Controls.Add(TextBox1);
                        AjaxControlToolkit.CalendarExtender fromCalendar = new AjaxControlToolkit.CalendarExtender();
                        fromCalendar.ID = "From_Calender_" + controlId;
                        fromCalendar.Enabled = true;
                        fromCalendar.Format = "dd/MM/yyyy";
                        fromCalendar.TargetControlID = "From_" + controlId;
                        cell.Controls.Add(fromCalendar);
                        Label spacer = new Label();
                        spacer.Text = " ";
                        cell.Controls.Add(spacer);
                        TextBox1 = new TextBox();
                        TextBox1.ID = "To_" + controlId;
                        TextBox1.CssClass = "Control_Round";
                        TextBox1.ToolTip = "To " + description;
                        TextBox1.Style["Position"] = "Static";
                        TextBox1.BorderColor = System.Drawing.Color.SteelBlue;
                        TextBox1.BorderStyle = BorderStyle.Solid;
                        TextBox1.BorderWidth = 1;
                        TextBox1.Font.Size = Font_Size;
                        TextBox1.Width = controlWidth;
                        cell.Controls.Add(TextBox1);
                        AjaxControlToolkit.CalendarExtender toCalendar = new AjaxControlToolkit.CalendarExtender();
                        toCalendar.ID = "To_Calender_" + controlId;
                        toCalendar.Enabled = true;
                        toCalendar.Format = "dd/MM/yyyy";
                        toCalendar.TargetControlID = "To_" + controlId;
                        cell.Controls.Add(toCalendar);
                    }
                    controlRow.Cells.Add(cell);
                }
            }
            table.Rows.Add(labelRow);
            table.Rows.Add(controlRow);
            startIndex += fieldsPerRow;
            if (endIndex + fieldsPerRow <= paraDt.Rows.Count) {
                endIndex += fieldsPerRow;
            } else {
                endIndex = paraDt.Rows.Count;
            }
        }
        // SearchData and imgBtnNewLead look up the log controls in PlaceHolder2.
        PlaceHolder2.Controls.Add(table);
    }
    
    /// <summary>
    /// The search button, the refresh button and the timer all run SearchData against the controls
    /// that Page_Load has just rebuilt and filled with the posted values.
    /// </summary>
    protected void btnSearch_Click(object sender, EventArgs e) {
        SearchData();
    }
    
    /// <summary>
    /// Fills the recently viewed grid from sp_PreviewDialing's LatestView action on every request.
    /// A column is added only when no BoundField already binds that name, so repeated calls do not
    /// duplicate headers. The columns left out here are Phone_No and SrNo, whereas the other grids
    /// leave out PhoneNo.
    /// </summary>
    private void bindLatestView() {
        dtTemp = FunctionClassObj.GetData("sp_PreviewDialing " + Session["Pid"].ToString() + "," + Session["Campaignid"].ToString() + ",'" + Session["Agent_Name"].ToString() + "','LatestView'");
        BoundField column;
        foreach (DataColumn dataColumn in dtTemp.Columns) {
            if (dataColumn.ColumnName != "Phone_No" && dataColumn.ColumnName != "SrNo" && !dgvLatestViewed.Columns.OfType<BoundField>().Any(bf => bf.DataField == dataColumn.ColumnName)) {
                column = new BoundField();
                column.DataField = dataColumn.ColumnName;
                column.HeaderText = dataColumn.ColumnName;
                dgvLatestViewed.Columns.Add(column);
            }
        }
        dgvLatestViewed.DataSource = dtTemp;
        dgvLatestViewed.DataBind();
    }
    
    /// <summary>
    /// Reads the same search controls as SearchData from both placeholders, then opens
    /// CallTransfer.aspx for a new record. Every fixed control it casts must exist, since a missing
    /// one makes .Text or .SelectedIndex throw and there is no catch here.
    /// </summary>
    protected void imgBtnNewLead_Click(object sender, EventArgs e) {
        string filter = string.Empty;
        DataTable fields = FunctionClassObj.GetData("SELECT * FROM Process_Master WHERE pid = " + Session["Pid"].ToString() + " AND Agent_Visible = 1 AND Allow_Filter = 1 ORDER BY Order_No");
        if (((TextBox)PlaceHolder1.FindControl("Search_Phone_No")).Text.Trim() != "") {
            filter = " AND Process_" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + "_Master.Phone_No = '" + ((TextBox)PlaceHolder1.FindControl("Search_Phone_No")).Text.Trim() + "'";
        }
        if (((TextBox)PlaceHolder1.FindControl("Search_Master_Id")).Text.Trim() != "") {
            filter = " AND Process_" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + "_Master.Master_Id = '" + ((TextBox)PlaceHolder1.FindControl("Search_Master_Id")).Text.Trim() + "'";
        }
        if (!chkMasterDataOnly.Checked && ((DropDownList)PlaceHolder1.FindControl("Search_Disposition")).SelectedIndex > 0) {
            filter = " AND Disposition = '" + ((DropDownList)PlaceHolder1.FindControl("Search_Disposition")).SelectedValue + "'";
        }
        DropDownList branchList = (DropDownList)PlaceHolder1.FindControl("Search_Branch_Id");
        if (branchList != null && branchList.SelectedIndex > 0) {
            filter = " AND Branch_Master.Branch_Id = '" + branchList.SelectedValue + "'";
        }
        for (int index = 0; index < fields.Rows.Count; index++) {
            string fieldName = fields.Rows[index]["Field_Name"].ToString();
            string controlType = fields.Rows[index]["Control_Type"].ToString();
            string fieldType = fields.Rows[index]["Field_Type"].ToString();
            if (fieldType == "Decimal" || controlType == "Date Time Picker") {
                // Single quotes are stripped from both bounds. Date bounds are re-ordered by
                // ConvertMdy and quoted, while decimal bounds go in as typed, without the parsing
                // SearchData applies.
                string fromValue = ((TextBox)PlaceHolder1.FindControl("From_Search_" + fieldName)).Text.Trim().Replace("'", "");
                string toValue = ((TextBox)PlaceHolder1.FindControl("To_Search_" + fieldName)).Text.Trim().Replace("'", "");
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = "'" + FunctionClassObj.ConvertMdy(fromValue) + "'";
                }
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = "'" + FunctionClassObj.ConvertMdy(toValue) + "'";
                }
                if (!string.IsNullOrEmpty(fromValue) && !string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] BETWEEN " + fromValue + " AND " + toValue;
                } else if (!string.IsNullOrEmpty(fromValue)) {
                    filter = filter + " AND [" + fieldName + "] = " + fromValue;
                } else if (!string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] <= " + toValue;
                }
            } else if (controlType == "Text Box") {
                if (((TextBox)PlaceHolder1.FindControl("Search_" + fieldName)).Text.Trim() != "") {
                    filter = filter + " AND " + fieldName + " LIKE '%" + ((TextBox)PlaceHolder1.FindControl("Search_" + fieldName)).Text.Trim().Replace("'", "") + "%'";
                }
            } else if (controlType == "Combo Box") {
                string selectedValue = ((DropDownList)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedValue;
                if (selectedValue != "--Select--" && selectedValue != "") {
                    filter = filter + " AND " + fieldName + " = '" + selectedValue + "'";
                    Session["Field_" + fieldName] = selectedValue;
                }
            } else if (controlType == "List Box") {
                ListItem selectedItem = ((ListBox)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedItem;
                if (selectedItem != null && selectedItem.Text != "--Select--") {
                    filter = filter + " AND " + fieldName + " = '" + selectedItem.Text + "'";
                }
            } else if (controlType == "Radio Button") {
                filter = filter + " AND " + fieldName + " = '" + ((RadioButtonList)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedItem.Text + "'";
            } else if (controlType == "Check Box") {
                filter = filter + " AND " + fieldName + "='" + ((CheckBox)PlaceHolder1.FindControl("Search_" + fieldName)).Checked + "'";
            }
        }
        fields = FunctionClassObj.GetData("SELECT * FROM Process_Log WHERE pid = " + Session["Pid"].ToString() + " AND Allow_Filter = 1 ORDER BY Order_No");
        for (int index = 0; index < fields.Rows.Count; index++) {
            string fieldName = fields.Rows[index]["Field_Name"].ToString();
            string controlType = fields.Rows[index]["Control_Type"].ToString();
            string fieldType = fields.Rows[index]["Field_Type"].ToString();
            if (fieldType == "Decimal" || controlType == "Date Time Picker") {
                string fromValue = ((TextBox)PlaceHolder2.FindControl("From_Search_" + fieldName)).Text.Trim().Replace("'", "");
                string toValue = ((TextBox)PlaceHolder2.FindControl("To_Search_" + fieldName)).Text.Trim().Replace("'", "");
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = "'" + FunctionClassObj.ConvertMdy(fromValue) + "'";
                }
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = "'" + FunctionClassObj.ConvertMdy(toValue) + "'";
                }
                if (!string.IsNullOrEmpty(fromValue) && !string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] BETWEEN " + fromValue + " AND " + toValue;
                } else if (!string.IsNullOrEmpty(fromValue)) {
                    filter = filter + " AND [" + fieldName + "] = " + fromValue;
                } else if (!string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] <= " + toValue;
                }
            } else if (controlType == "Text Box") {
                if (((TextBox)PlaceHolder2.FindControl("Search_" + fieldName)).Text.Trim() != "") {
                    filter = filter + " AND " + fieldName + " LIKE '%" + ((TextBox)PlaceHolder2.FindControl("Search_" + fieldName)).Text.Trim().Replace("'", "") + "%'";
                }
            } else if (controlType == "Combo Box") {
                string selectedText = ((DropDownList)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem.Text;
                if (selectedText != "--Select--" && selectedText != "") {
                    filter = filter + " AND " + fieldName + " = '" + selectedText + "'";
                }
            } else if (controlType == "List Box") {
                ListItem selectedItem = ((ListBox)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem;
                if (selectedItem != null && selectedItem.Text != "--Select--") {
                    filter = filter + " AND " + fieldName + " = '" + selectedItem.Text + "'";
                }
            } else if (controlType == "Radio Button") {
                filter = filter + " AND " + fieldName + " = '" + ((RadioButtonList)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem.Text + "'";
            } else if (controlType == "Check Box") {
                filter = filter + " AND " + fieldName + "='" + ((CheckBox)PlaceHolder2.FindControl("Search_" + fieldName)).Checked + "'";
            }
        }
        // Opens CallTransfer.aspx in new-record mode, with MasterId 0 and the session's
        // CampaignId, in a window named "Call Transfer", so repeated clicks reuse that window.
        ScriptManager.RegisterClientScriptBlock(this, GetType(), "", "window.open('CallTransfer.aspx?Ofrom=Preview&callmode=new&MasterId=0&Campaign_Id=" + Session["CampaignId"].ToString() + "','Call Transfer')", true);
    }
    
    /// <summary>
    /// Turns the search form into a fragment of " AND ..." conditions plus an optional ORDER BY,
    /// and passes both to sp_PreviewDialing as its fifth argument. The action is
    /// SearchMasterDataOnly when chkMasterDataOnly is ticked and SearchData otherwise. Master
    /// fields are read from PlaceHolder1 and log fields from PlaceHolder2, under the IDs the two
    /// builders set. Only the conditions decide whether a search runs; a sort order alone leaves
    /// the grid hidden.
    /// </summary>
    private void SearchData() {
        string filter = string.Empty;
        string orderBy = string.Empty;
        DataTable fields = FunctionClassObj.GetData("SELECT * FROM Process_Master WHERE pid = " + Session["Pid"].ToString() + " AND Agent_Visible = 1 AND Allow_Filter = 1 ORDER BY Order_No");
        // Every condition starts with " AND ", so the pieces simply concatenate; e.g. with Pid 4,
        // phone 123 and master id 9, the fragment so far is " AND Process_4_Master.Phone_No =
        // '123' AND Process_4_Master.Master_Id = '9'".
        if (((TextBox)PlaceHolder1.FindControl("Search_Phone_No")).Text.Trim() != "") {
            filter = " AND Process_" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + "_Master.Phone_No = '" + ((TextBox)PlaceHolder1.FindControl("Search_Phone_No")).Text.Trim().Replace("'", "") + "'";
        }
        if (((TextBox)PlaceHolder1.FindControl("Search_Master_Id")).Text.Trim() != "") {
            filter = filter + " AND Process_" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + "_Master.Master_Id = '" + ((TextBox)PlaceHolder1.FindControl("Search_Master_Id")).Text.Trim().Replace("'", "") + "'";
        }
        // The disposition filter applies only when chkMasterDataOnly is clear; index 0 is the
        // "--Select--" placeholder.
        if (!chkMasterDataOnly.Checked && ((DropDownList)PlaceHolder1.FindControl("Search_Disposition")).SelectedIndex > 0) {
            filter = filter + " AND Disposition = '" + ((DropDownList)PlaceHolder1.FindControl("Search_Disposition")).SelectedValue + "'";
        }
        // Search_Branch_Id exists only when the process shows branches, so a null lookup adds no
        // branch condition.
        DropDownList branchList = (DropDownList)PlaceHolder1.FindControl("Search_Branch_Id");
        if (branchList != null && branchList.SelectedIndex > 0) {
            filter = filter + " AND Branch_Master.Branch_Id = '" + branchList.SelectedValue + "'";
        }
        // Index 0 means no sort. The chosen field name goes into the clause as it stands, and a
        // ticked OrderByAscDsc means DESC, e.g. " ORDER BY Amount DESC".
        if (((DropDownList)PlaceHolder1.FindControl("Order_By")).SelectedIndex > 0) {
            orderBy = " ORDER BY " + ((DropDownList)PlaceHolder1.FindControl("Order_By")).SelectedValue + (((CheckBox)PlaceHolder1.FindControl("OrderByAscDsc")).Checked ? " DESC" : " ASC");
        }
        decimal number;
        for (int index = 0; index < fields.Rows.Count; index++) {
            string fieldName = fields.Rows[index]["Field_Name"].ToString();
            string controlType = fields.Rows[index]["Control_Type"].ToString();
            string fieldType = fields.Rows[index]["Field_Type"].ToString();
            if (fieldType == "Decimal" || controlType == "Date Time Picker") {
                string fromValue = ((TextBox)PlaceHolder1.FindControl("From_Search_" + fieldName)).Text.Trim().Replace("'", "");
                string toValue = ((TextBox)PlaceHolder1.FindControl("To_Search_" + fieldName)).Text.Trim().Replace("'", "");
                // Decimal bounds are reparsed with the invariant culture, which allows only a
                // leading sign and a point. So "1,5" or "1e3" become empty and drop out, while
                // "-2.50" is written back as -2.50.
                if (controlType != "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = decimal.TryParse(fromValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "";
                }
                if (controlType != "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = decimal.TryParse(toValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "";
                }
                // Date bounds are not parsed: ConvertMdy only swaps the first two slash-separated
                // parts of the dd/MM/yyyy text, which is then quoted.
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = "'" + FunctionClassObj.ConvertMdy(fromValue) + "'";
                }
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = "'" + FunctionClassObj.ConvertMdy(toValue) + "'";
                }
                // Both bounds give an inclusive BETWEEN, only From gives equality, and only To
                // gives <=. For example, From 10 and To 20 on Amount give " AND [Amount] BETWEEN
                // 10 AND 20", and From 10 alone gives " AND [Amount] = 10".
                if (!string.IsNullOrEmpty(fromValue) && !string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] BETWEEN " + fromValue + " AND " + toValue;
                } else if (!string.IsNullOrEmpty(fromValue)) {
                    filter = filter + " AND [" + fieldName + "] = " + fromValue;
                } else if (!string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] <= " + toValue;
                }
            } else if (controlType == "Text Box") {
                // A filled text box becomes a contains-match, LIKE '%text%', with single quotes
                // removed from the typed text.
                if (((TextBox)PlaceHolder1.FindControl("Search_" + fieldName)).Text.Trim() != "") {
                    filter = filter + " AND " + fieldName + " LIKE '%" + ((TextBox)PlaceHolder1.FindControl("Search_" + fieldName)).Text.Trim().Replace("'", "") + "%'";
                }
            } else if (controlType == "Combo Box") {
                // The empty placeholder value and the "--Select--" value set by the cascading
                // handler both mean no selection. A chosen value is also stored in the session as
                // Field_<name>.
                string selectedValue = ((DropDownList)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedValue;
                if (selectedValue != "--Select--" && selectedValue != "") {
                    filter = filter + " AND " + fieldName + " = '" + selectedValue + "'";
                    Session["Field_" + fieldName] = selectedValue;
                }
            } else if (controlType == "List Box") {
                // List boxes compare the item text, not its value, and only the first selected
                // item counts.
                ListItem selectedItem = ((ListBox)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedItem;
                if (selectedItem != null && selectedItem.Text != "--Select--") {
                    filter = filter + " AND " + fieldName + " = '" + selectedItem.Text + "'";
                }
            } else if (controlType == "Radio Button") {
                // A radio list always has a selection after GetSearchFields, so every radio field
                // adds a condition to every search.
                filter = filter + " AND " + fieldName + " = '" + ((RadioButtonList)PlaceHolder1.FindControl("Search_" + fieldName)).SelectedItem.Text + "'";
            } else if (controlType == "Check Box" && ((CheckBox)PlaceHolder1.FindControl("Search_" + fieldName)).Checked) {
                filter = filter + " AND " + fieldName + "='" + ((CheckBox)PlaceHolder1.FindControl("Search_" + fieldName)).Checked + "'";
            }
        }
        // Log fields follow the master rules but are read from PlaceHolder2, and their combo boxes
        // compare the selected item's text rather than its value.
        fields = FunctionClassObj.GetData("SELECT * FROM Process_Log WHERE pid = " + Session["Pid"].ToString() + " AND Allow_Filter = 1 ORDER BY Order_No");
        for (int index = 0; index < fields.Rows.Count; index++) {
            string fieldName = fields.Rows[index]["Field_Name"].ToString();
            string controlType = fields.Rows[index]["Control_Type"].ToString();
            string fieldType = fields.Rows[index]["Field_Type"].ToString();
            if (fieldType == "Decimal" || controlType == "Date Time Picker") {
                string fromValue = ((TextBox)PlaceHolder2.FindControl("From_Search_" + fieldName)).Text.Trim().Replace("'", "");
                string toValue = ((TextBox)PlaceHolder2.FindControl("To_Search_" + fieldName)).Text.Trim().Replace("'", "");
                if (controlType != "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = decimal.TryParse(fromValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "";
                }
                if (controlType != "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = decimal.TryParse(toValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "";
                }
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(fromValue)) {
                    fromValue = "'" + FunctionClassObj.ConvertMdy(fromValue) + "'";
                }
                if (controlType == "Date Time Picker" && !string.IsNullOrEmpty(toValue)) {
                    toValue = "'" + FunctionClassObj.ConvertMdy(toValue) + "'";
                }
                if (!string.IsNullOrEmpty(fromValue) && !string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] BETWEEN " + fromValue + " AND " + toValue;
                } else if (!string.IsNullOrEmpty(fromValue)) {
                    filter = filter + " AND [" + fieldName + "] = " + fromValue;
                } else if (!string.IsNullOrEmpty(toValue)) {
                    filter = filter + " AND [" + fieldName + "] <= " + toValue;
                }
            } else if (controlType == "Text Box") {
                if (((TextBox)PlaceHolder2.FindControl("Search_" + fieldName)).Text.Trim() != "") {
                    filter = filter + " AND " + fieldName + " LIKE '%" + ((TextBox)PlaceHolder2.FindControl("Search_" + fieldName)).Text.Trim().Replace("'", "") + "%'";
                }
            } else if (controlType == "Combo Box") {
                // SelectedItem is null only for an empty list; every combo built for the log table
                // has at least its "--Select--" item.
                string selectedText = ((DropDownList)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem.Text;
                if (selectedText != "--Select--" && selectedText != "") {
                    filter = filter + " AND " + fieldName + " = '" + selectedText + "'";
                }
            } else if (controlType == "List Box") {
                ListItem selectedItem = ((ListBox)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem;
                if (selectedItem != null && selectedItem.Text != "--Select--") {
                    filter = filter + " AND " + fieldName + " = '" + selectedItem.Text + "'";
                }
            } else if (controlType == "Radio Button") {
                filter = filter + " AND " + fieldName + " = '" + ((RadioButtonList)PlaceHolder2.FindControl("Search_" + fieldName)).SelectedItem.Text + "'";
            } else if (controlType == "Check Box" && ((CheckBox)PlaceHolder2.FindControl("Search_" + fieldName)).Checked) {
                filter = filter + " AND " + fieldName + "='" + ((CheckBox)PlaceHolder2.FindControl("Search_" + fieldName)).Checked + "'";
            }
        }
        // Quotes in the fragment and in the sort clause are doubled because both are joined into
        // one single-quoted literal in the procedure call, e.g. = 'X' is sent as = ''X''.
        if (!string.IsNullOrEmpty(filter)) {
            if (chkMasterDataOnly.Checked) {
                dtTemp = FunctionClassObj.GetData("sp_PreviewDialing " + Session["Pid"].ToString() + "," + Session["Campaignid"].ToString() + ",'" + Session["Agent_Name"].ToString() + "','SearchMasterDataOnly','" + filter.Replace("'", "''") + orderBy.Replace("'", "''") + "'");
            } else {
                dtTemp = FunctionClassObj.GetData("sp_PreviewDialing " + Session["Pid"].ToString() + "," + Session["Campaignid"].ToString() + ",'" + Session["Agent_Name"].ToString() + "','SearchData','" + filter.Replace("'", "''") + orderBy.Replace("'", "''") + "'");
            }
            // The column loop runs only when the grid's column count differs from the result's
            // count minus two, since PhoneNo and SrNo get no grid column. It adds each other
            // column unless a BoundField already binds it, so columns from getNeedToCall are not
            // duplicated.
            if (gvSearchResults.Columns.Count != dtTemp.Columns.Count - 2) {
                foreach (DataColumn dataColumn in dtTemp.Columns) {
                    if (dataColumn.ColumnName != "PhoneNo" && dataColumn.ColumnName != "SrNo") {
                        BoundField column = new BoundField();
                        column.DataField = dataColumn.ColumnName;
                        column.HeaderText = dataColumn.ColumnName;
                        var existingColumns = gvSearchResults.Columns.OfType<BoundField>();
                        if (!existingColumns.Any(bf => bf.DataField.Equals(column.DataField))) {
                            gvSearchResults.Columns.Add(column);
                        }
                    }
                }
            }
            // An empty result gets one blank row, so the grid still renders its header, and "No
            // Records Found" goes to the error panel; any rows hide the panel again.
            if (dtTemp.Rows.Count == 0) {
                DataRow emptyRow = dtTemp.NewRow();
                dtTemp.Rows.Add(emptyRow);
                DisplayError("No Records Found");
            } else {
                ShowError.Visible = false;
            }
            gvSearchResults.DataSource = dtTemp;
            gvSearchResults.DataBind();
            gvSearchResults.Visible = true;
            return;
        }
        // With no condition at all, the grid is hidden rather than searched.
        gvSearchResults.Visible = false;
    }
    
    /// <summary>
    /// Each tick repeats the search with the form's current values; AutoRefresh_CheckedChanged
    /// switches the timer on and off with its checkbox.
    /// </summary>
    protected void Timer1_Tick(object sender, EventArgs e) {
        SearchData();
    }
    
    protected void AutoRefresh_CheckedChanged(object sender, EventArgs e) {
        Timer1.Enabled = AutoRefresh.Checked;
    }
    
    /// <summary>
    /// Opens CallTransfer.aspx in a new tab for the clicked record, with CommandArgument carrying
    /// the MasterId and CommandName the SrNo. The SrNo is passed on only when
    /// Campaign_&lt;Pid&gt;_Mapping holds it for the session's lstCamapignId; otherwise SrNo is
    /// sent empty.
    /// </summary>
    protected void LinkButton2_click(object sender, EventArgs e) {
        LinkButton linkButton = (LinkButton)sender;
        // ExecuteScalar gives 0 for no row, so > 0 means the mapping exists; a non-numeric SrNo or
        // id becomes 0.
        if (FunctionClassObj.ExecuteScalar("SELECT 1 FROM Campaign_" + FunctionClassObj.StringToInt(Convert.ToString(Session["Pid"])) + "_Mapping WHERE SrNo=" + FunctionClassObj.StringToInt(linkButton.CommandName) + " AND Campaign_Id IN(" + FunctionClassObj.StringToInt(Convert.ToString(Session["lstCamapignId"])) + ")") > 0) {
            ScriptManager.RegisterClientScriptBlock(this, GetType(), "Script", "window.open('CallTransfer.aspx?callmode=previewdialing&SrNo=" + linkButton.CommandName + "&MasterId=" + linkButton.CommandArgument + "','_blank')", true);
            return;
        }
        ScriptManager.RegisterClientScriptBlock(this, GetType(), "Script", "window.open('CallTransfer.aspx?callmode=previewdialing&SrNo=&MasterId=" + linkButton.CommandArgument + "','_blank')", true);
    }
    
    protected void btnRefresh_Click(object sender, EventArgs e) {
        SearchData();
    }
    
    /// <summary>
    /// Works as a static page method, so with no page instance it reads the session through
    /// HttpContext.Current and uses new FunctionClass and MyDataPage objects. It returns the
    /// call-screen address for the extension's current caller, or "" when there is none. The choice
    /// goes in order: the campaign's custom URL when the campaign opens only that, then a DID URL
    /// that overrides it, then CallTransferIntermediate.aspx or CallTransfer.aspx when nothing has
    /// been chosen.
    /// </summary>
    [System.Web.Services.WebMethod]
    public static string GetIncomingUrl(string Pstate) {
        FunctionClass functions = new FunctionClass();
        MyDataPage dataPage = new MyDataPage();
        string url = "";
        // A row qualifies with a Caller_Id or any non-null API_NO, so Caller_Id can still be NULL;
        // it then reads as "" and the method returns an empty string.
        DataTable extension = functions.GetData("SELECT Caller_Id,API_NO,State,CRM_State,SrNo,ISNULL(Client_Id,'') Client_Id,ACD_Code_Ext,did_no,Unique_Id FROM Admin_Extention_Master WHERE (Caller_Id IS NOT NULL OR (API_NO !='' OR API_NO IS NOT NULL )) AND Extention_No = '" + HttpContext.Current.Session["Extention_No"].ToString() + "'");
        if (extension.Rows.Count > 0) {
            string callerId = extension.Rows[0]["Caller_Id"].ToString();
            if (callerId != "") {
                // Session keys are case-insensitive, so "pid" reads the Pid stored at login;
                // masterId is "" when no master row has this number, and MasterId is then sent
                // empty.
                string masterId = functions.GetMasterId(HttpContext.Current.Session["pid"].ToString(), callerId);
                string campaignId = dataPage.getCampaignId(extension.Rows[0]["ACD_Code_Ext"].ToString().Trim(), HttpContext.Current.Session["pid"].ToString());
                string direction = "In";
                // A positive SrNo marks the call Out, otherwise In. SrNo 0 is also the case in
                // which several master records sharing the caller's last ten digits send the agent
                // to CallTransferIntermediate.aspx.
                if (functions.StringToInt(extension.Rows[0]["SrNo"].ToString()) > 0) {
                    direction = "Out";
                }
                // Records the Incoming state with the caller's number, in the same positional
                // order MyDataPage.UpdateCRMState uses.
                functions.ExecuteCommand("UpdateCRMState 'Incoming','" + HttpContext.Current.Session["Extention_No"].ToString() + "','" + callerId + "','','" + HttpContext.Current.Session["Agent_Name"].ToString() + "'," + HttpContext.Current.Session["pid"].ToString() + "," + HttpContext.Current.Session["CampaignId"].ToString() + ",'',0,'" + direction + "'");
                // Server time as MM/dd/yyyy followed by HH:mm:ss (styles 101 and 108), stored as
                // both Start_Time and Pick_Time.
                string now = functions.ExecuteScalarString("SELECT CONVERT(Varchar, GETDATE(),101) +' ' + CONVERT(Varchar,GETDATE(),108)");
                HttpContext.Current.Session["Start_Time"] = now;
                HttpContext.Current.Session["Pick_Time"] = now;
                string customUrl = dataPage.getCustomURLFromCampaign(extension.Rows[0]["ACD_Code_Ext"].ToString());
                // Campaign URL mode applies only when the campaign has a Custom_URL and
                // Open_Customize_URL_Only is 1.
                if (!string.IsNullOrEmpty(customUrl) && dataPage.isOpenCustomizeURLOnly(extension.Rows[0]["ACD_Code_Ext"].ToString())) {
                    if (functions.StringToInt(extension.Rows[0]["SrNo"].ToString()) == 0
                        && functions.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + HttpContext.Current.Session["pid"].ToString() + "_Master WHERE Phone_No = '" + functions.StringToPhoneNo(callerId) + "'") > 1) {
                        url = "CallTransferIntermediate.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=" + functions.EncryptString(functions.StringToPhoneNo(callerId.Trim()));
                    } else {
                        // Fills ##Agent_Name##, ##ExtNo## and ##PhoneNo##, the phone being the
                        // UrlTokenEncode form of its last ten digits. The call details are then
                        // appended with '&', so the stored template must already contain a '?', as
                        // in "Form.aspx?x=1".
                        url = customUrl.Replace("##Agent_Name##", HttpContext.Current.Session["Agent_Name"].ToString()).Replace("##ExtNo##", HttpContext.Current.Session["Extention_No"].ToString()).Replace("##PhoneNo##", functions.EncryptString(functions.StringToPhoneNo(extension.Rows[0]["Caller_Id"].ToString())))
                            + "&callmode=incomingcall&Ofrom=Preview&Campaign_Id=" + campaignId
                            + "&SrNo=" + functions.StringToInt(extension.Rows[0]["SrNo"].ToString())
                            + "&DidNo=" + extension.Rows[0]["Did_no"].ToString()
                            + "&MasterId=" + masterId.Trim()
                            + "&ExtNo=" + HttpContext.Current.Session["Extention_No"].ToString();
                    }
                }
                DataTable didSettings = functions.GetData("SELECT DID_Customize_URL,isCustomizeURL FROM DID_Master JOIN Admin_Extention_Master ON DID_Master.DID_No = Admin_Extention_Master.DID_No JOIN Script_Master ON Script_Master.Script_Id = DID_Master.Script_Id WHERE Extention_No = '" + HttpContext.Current.Session["Extention_No"].ToString() + "'");
                // The DID URL replaces any campaign choice when isCustomizeURL is anything other
                // than "True" and the URL is set; its placeholder is ##Phone_No##, and the trimmed
                // number goes in unencoded.
                if (didSettings.Rows.Count > 0 && didSettings.Rows[0]["isCustomizeURL"].ToString() != "True" && !string.IsNullOrEmpty(didSettings.Rows[0]["DID_Customize_URL"].ToString())) {
                    url = didSettings.Rows[0]["DID_Customize_URL"].ToString().Replace("##Agent_Name##", HttpContext.Current.Session["Agent_Name"].ToString()).Replace("##Phone_No##", callerId.Trim());
                }
                // Applies when nothing has been chosen. Without a Client_Id, the duplicate-number
                // rule picks CallTransferIntermediate.aspx, or else CallTransfer.aspx with the
                // MasterId found above. With a Client_Id, CallTransfer.aspx always opens and
                // carries it as ClientId.
                if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(extension.Rows[0]["Client_Id"].ToString())) {
                    if (functions.StringToInt(extension.Rows[0]["SrNo"].ToString()) == 0
                        && functions.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + HttpContext.Current.Session["pid"].ToString() + "_Master WHERE Phone_No = '" + functions.StringToPhoneNo(callerId) + "'") > 1) {
                        url = "CallTransferIntermediate.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=" + functions.EncryptString(functions.StringToPhoneNo(callerId.Trim()));
                    } else {
                        url = "CallTransfer.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=" + functions.EncryptString(functions.StringToPhoneNo(callerId)) + "&Campaign_Id=" + campaignId + "&SrNo=" + functions.StringToInt(extension.Rows[0]["SrNo"].ToString()) + "&MasterId=" + masterId.Trim();
                    }
                } else if (string.IsNullOrEmpty(url)) {
                    url = "CallTransfer.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=" + functions.EncryptString(functions.StringToPhoneNo(callerId)) + "&Campaign_Id=" + campaignId + "&SrNo=" + functions.StringToInt(extension.Rows[0]["SrNo"].ToString()) + "&ClientId=" + extension.Rows[0]["Client_Id"].ToString() + "&MasterId=" + masterId.Trim();
                }
            }
        }
        return url;
    }
}

#pragma warning restore 1591
