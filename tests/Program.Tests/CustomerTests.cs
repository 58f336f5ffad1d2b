/*
 * Drives the agent's customer screen, the earlier-recordings page and the process-master step
 * editor as a signed-in browser. Tests sign in, open the call page for one customer record, then
 * submit or click controls on the page last read, so each step posts the form state the previous
 * response returned. Assertions pull labels and grid inputs out of the HTML with regular
 * expressions, and some also read the extension row the page writes for dial and conference
 * commands. Settings changed in the database are restored in finally blocks or guarded inserts so
 * later tests see the seeded data.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests;

// CallTransfer.aspx, JalraBex/OldRecording.aspx and cp/processmaster.aspx
public class CustomerTests
{
    readonly Browser browser = new();
    /// <summary>
    /// Preview-dialing URL for customer record 3 on serial 3, opened by most tests here.
    /// </summary>
    const string Arjun = "CallTransfer.aspx?callmode=previewdialing&SrNo=3&MasterId=3";

    /// <summary>
    /// Returns the text of the span with this id, or an empty string when none matches, because a
    /// failed Match yields an empty group.
    /// </summary>
    static string Label(string page, string id) => Regex.Match(page, "<span id=\"" + id + "\">([^<]*)</span>").Groups[1].Value;

    /// <summary>
    /// Collects grid inputs whose names end in $column, ordered by full name; ctl02, ctl03 and so
    /// on sort as text, which follows row order while rows stay below ctl10.
    /// </summary>
    static string[] Values(string page, string column) =>
        Browser.Form(page).Where(f => f.Key.EndsWith("$" + column)).OrderBy(f => f.Key).Select(f => f.Value).ToArray();

    [Fact]
    public void CustomerScreenShowsTheCallAndItsRecordingFileName()
    {
        browser.Login("Asha", "1001");
        string page = browser.Get(Arjun);
        // A fixed id order lets one comparison cover agent name, process id and name, campaign id
        // and name, and master id.
        Assert.Equal("Asha|2|Sales|1|Sales Inbound|3", string.Join("|", new[] { "lblagentName", "lblprocessid", "lblProcessName", "lblCampaignId", "lblCampaignName", "Master_Id" }.Select(id => Label(page, id))));
        Assert.Equal("Asha-Sales-Sales-Inbound-Arjun-Singh", Label(page, "lblUniqueId"));
        // A new call with MasterId 0 has no customer, so the unique id ends after the campaign
        // segment.
        Assert.Equal("Asha-Sales-Sales-Inbound", Label(browser.Get("CallTransfer.aspx?Ofrom=Preview&callmode=new&MasterId=0&Campaign_Id=1"), "lblUniqueId"));
        try
        {
            // Switching off both name options for process 2 drops the agent and campaign segments;
            // finally restores them even when the assertion fails.
            Db.Exec("UPDATE Process SET WaveFile_With_AgentName = 0, WaveFile_With_CampaignName = 0 WHERE PID = 2");
            Assert.Equal("Sales-Arjun-Singh", Label(browser.Get(Arjun), "lblUniqueId"));
        }
        finally
        {
            Db.Exec("UPDATE Process SET WaveFile_With_AgentName = 1, WaveFile_With_CampaignName = 1 WHERE PID = 2");
        }
    }

    [Fact]
    public void DialAndConferenceUseTheCampaignsAddressBookContact()
    {
        browser.Login("Asha", "1001");
        browser.Get(Arjun);
        // Dial buttons are expected to put the extension in Manual state and set Called_No from
        // the campaign's contact numbers.
        browser.Submit(Arjun, ("btn_Dial1", "Dial 1"));
        Assert.Equal("Manual|9810000002", string.Join("|", Db.Rows("SELECT CRM_State, Called_No FROM Admin_Extention_Master WHERE Extention_No = '1001'").Rows[0].ItemArray));
        browser.Submit(Arjun, ("btn_Dial2", "Dial 2"));
        Assert.Equal("9810000001", Db.Scalar("SELECT Called_No FROM Admin_Extention_Master WHERE Extention_No = '1001'"));
        // Clearing pbx_command first proves CONF comes from this conference click and not from an
        // earlier command.
        Db.Exec("UPDATE Admin_Extention_Master SET pbx_command = NULL WHERE Extention_No = '1001'");
        browser.Submit(Arjun, ("imgConf2", "Conf 2"));
        Assert.Equal("CONF", Db.Scalar("SELECT pbx_command FROM Admin_Extention_Master WHERE Extention_No = '1001'"));

        // Campaign 5 is inserted only if absent, so a rerun does not fail on a duplicate key.
        Db.Exec("INSERT INTO Campaign_Master (Campaign_Id, Campaign_Name, Process_Id) SELECT 5, 'No Contacts', 2 WHERE NOT EXISTS (SELECT 1 FROM Campaign_Master WHERE Campaign_Id = 5)");
        // With Ready and no command as the baseline, the check below shows that dial and
        // conference change nothing on a campaign without contacts.
        Db.Exec("UPDATE Admin_Extention_Master SET pbx_command = NULL, CRM_State = 'Ready' WHERE Extention_No = '1001'");
        string other = "CallTransfer.aspx?callmode=new&MasterId=0&Campaign_Id=5";
        browser.Get(other);
        browser.Submit(other, ("btn_Dial1", "Dial 1"));
        browser.Submit(other, ("imgConf1", "Conf 1"));
        Assert.Equal("Ready|", string.Join("|", Db.Rows("SELECT CRM_State, pbx_command FROM Admin_Extention_Master WHERE Extention_No = '1001'").Rows[0].ItemArray));
    }

    [Fact]
    public void ComplaintsGridKeepsTypedValuesWhenRowsAreAddedOrInserted()
    {
        browser.Login("Asha", "1001");
        browser.Get(Arjun);
        // The first click adds an empty row; the second types into row ctl02 while adding another,
        // so the grid must carry typed text across postbacks.
        browser.Click(Arjun, "LinkButtonAddFieldComplaints");
        browser.Click(Arjun, "LinkButtonAddFieldComplaints", ("gvSubTableComplaints$ctl02$Complaint_Type", "Billing"));
        Assert.Equal(new[] { "Billing", "" }, Values(browser.Page, "Complaint_Type"));
        // Insert on row ctl03 puts a blank row before it, so the value typed into that row moves
        // down to third place.
        browser.Click(Arjun, "gvSubTableComplaints$ctl03$lnkInsert", ("gvSubTableComplaints$ctl03$Complaint_Type", "Late"));
        Assert.Equal(new[] { "Billing", "", "Late" }, Values(browser.Page, "Complaint_Type"));
        // A postback raised by the disposition list, not a grid button, must still keep typed
        // details on the first row and leave the types unchanged.
        browser.Click(Arjun, "Main_Disposition", ("Main_Disposition", "Interested"), ("gvSubTableComplaints$ctl02$Complaint_Details", "twice"));
        Assert.Equal(new[] { "twice", "", "" }, Values(browser.Page, "Complaint_Details"));
        Assert.Equal(new[] { "Billing", "", "Late" }, Values(browser.Page, "Complaint_Type"));
    }

    [Fact]
    public void SubDispositionChangeRunsShowHide()
    {
        browser.Login("Asha", "1001");
        Assert.Contains("function ShowHide()", browser.Get(Arjun));
        Assert.DoesNotContain("//<![CDATA[\nShowHide();", browser.Page);
        // ShowHide is defined on first load, but a call to it appears in the startup script only
        // after the sub-disposition postback.
        Assert.Contains("//<![CDATA[\nShowHide();", browser.Click(Arjun, "ddlSubDisposition", ("ddlSubDisposition", "Product Complaint")));
    }

    [Fact]
    public void OldRecordingsListTheCustomersEarlierCalls()
    {
        browser.Login("Asha", "1001");
        browser.Get(Arjun);
        // The recordings page takes its customer from the call page opened earlier in the same
        // session.
        string page = browser.Get("JalraBex/OldRecording.aspx");
        Assert.Contains("<td>9876500003</td>", page);
        Assert.Contains("<td>Interested</td><td>Asha</td>", page);
        browser.Get("CallTransfer.aspx?callmode=previewdialing&SrNo=1&MasterId=1");
        // Opening customer 1 moves the session to another customer; restoring Page lets Submit
        // post the earlier recordings form, whose refresh must then report no earlier calls.
        browser.Page = page;
        Assert.Contains("No earlier calls", browser.Submit("JalraBex/OldRecording.aspx", ("Refresh", "Refresh")));
    }

    [Fact]
    public void ProcessStepsAreAddedInsertedMovedAndDeletedInOrder()
    {
        const string page = "cp/processmaster.aspx";
        string[] Steps() => Values(browser.Page, "Field_Name");
        // Reads the numbers shown in elements whose ids contain _Order_No_ followed by digits, in
        // page order.
        string[] Orders() => Regex.Matches(browser.Page, @"_Order_No_\d+"">(\d+)<").Select(m => m.Groups[1].Value).ToArray();
        browser.Get(page);
        browser.Click(page, "LinkButtonAddsubMasterTable", ("gvSubMaster$ctl02$Field_Name", "A"));
        browser.Click(page, "LinkButtonAddsubMasterTable", ("gvSubMaster$ctl03$Field_Name", "B"));
        // Clicking up on the third row while typing C into it moves C above B.
        browser.Click(page, "gvSubMaster$ctl04$lnkUp", ("gvSubMaster$ctl04$Field_Name", "C"));
        Assert.Equal(new[] { "A", "C", "B" }, Steps());
        browser.Click(page, "gvSubMaster$ctl02$lnkDown");
        Assert.Equal(new[] { "C", "A", "B" }, Steps());
        // Insert on the second row adds a blank step before A, and order numbers are renumbered 1
        // to 4.
        browser.Click(page, "gvSubMaster$ctl03$lnkInsert");
        Assert.Equal(new[] { "C", "", "A", "B" }, Steps());
        Assert.Equal(new[] { "1", "2", "3", "4" }, Orders());
        // Deleting the first row renumbers the remaining three from 1.
        browser.Click(page, "gvSubMaster$ctl02$lnkDelete");
        Assert.Equal(new[] { "", "A", "B" }, Steps());
        Assert.Equal(new[] { "1", "2", "3" }, Orders());
    }

    [Fact]
    public void TheFirstStepCannotMoveUpNorTheLastDown()
    {
        const string page = "cp/processmaster.aspx";
        browser.Get(page);
        browser.Click(page, "LinkButtonAddsubMasterTable", ("gvSubMaster$ctl02$Field_Name", "A"));
        browser.Click(page, "gvSubMaster$ctl02$lnkUp", ("gvSubMaster$ctl03$Field_Name", "B"));
        browser.Click(page, "gvSubMaster$ctl03$lnkDown");
        browser.Click(page, "LinkButtonAddsubMasterTable");
        // Up on the first row and down on the last change nothing, and the B typed during those
        // clicks is kept.
        Assert.Equal(new[] { "A", "B", "" }, Values(browser.Page, "Field_Name"));
    }
}
