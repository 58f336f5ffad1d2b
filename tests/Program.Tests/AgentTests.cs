/*
 * Drives the agent pages of the web application through a Browser session and checks both the HTML
 * they return and the rows they leave in the database through Db. xUnit makes a new AgentTests
 * instance for every test, so each test starts with a fresh Browser and nothing of a login or a
 * form carries over from another test. The database is shared by all tests, so a test that changes
 * configuration rows puts them back in a finally block, and new customers get their numbers from
 * Db.NewPhone. Grid cuts one table out of a page by its id, Names reads the Name column from it,
 * and Search and Post build the search form posts those two read.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests;

// Login.aspx, logout.aspx, Dashboard.aspx and PreviewDialing.aspx
public class AgentTests
{
    readonly Browser browser = new();

    /// <summary>
    /// (?s) lets the match run across line breaks, and the lazy .*? stops at the first
    /// &lt;/table&gt; after the opening tag. An id that is not on the page gives an empty string,
    /// which Names turns into an empty array.
    /// </summary>
    static string Grid(string page, string id) => Regex.Match(page, "(?s)<table[^>]*id=\"" + id + "\".*?</table>").Value;

    // The Name column of each row: the cell after the Master_Id that follows the link
    static string[] Names(string grid) => Regex.Matches(grid, @"(?s)<tr[^>]*>\s*<td[^>]*>\s*<a .*?</td><td>\d+</td><td>([^<]+)</td>").Select(m => m.Groups[1].Value).ToArray();

    // Posts the search form with its fields cleared but for those given
    string Search(params (string, string)[] fields) => Grid(Post("btnSearch", fields), "gvSearchResults");

    /// <summary>
    /// Every search field is sent empty, the check boxes are given null, and Search_Groups is
    /// Retail, with the test's own fields coming after these. The button's name is posted as its
    /// own value so the page can tell which button was pressed. Because Retail is always sent, a
    /// Corporate record is found only when a test sets Search_Groups itself.
    /// </summary>
    string Post(string button, (string, string)[] fields)
    {
        var cleared = new[] { "Search_Master_Id", "Search_Phone_No", "Search_Branch_Id", "Search_Disposition", "Order_By", "Search_Name", "Search_Region", "Search_City", "Search_Language", "From_Search_Priority", "To_Search_Priority", "From_Search_Registered_On", "To_Search_Registered_On", "Search_Call_Remarks" }
            .Select(f => (f, "")).Concat(new[] { ("Search_Groups", "Retail"), ("Search_Is_VIP", null), ("OrderByAscDsc", null), ("chkMasterDataOnly", null), ("AutoRefresh", null) });
        return browser.Submit("PreviewDialing.aspx", cleared.Concat(fields).Append((button, button)).ToArray());
    }

    [Fact]
    public void LoginSignsTheAgentInOnTheExtension()
    {
        // Extension 1001 is the one the test signs in on, so the row read back belongs to this
        // login.
        browser.Login("Asha", "1001");
        Assert.EndsWith("/PreviewDialing.aspx", browser.Url);
        var extension = Db.Rows("SELECT Agent_Name, Campaign_Id, CRM_State, Log_In_Time FROM Admin_Extention_Master WHERE Extention_No = '1001'").Rows[0];
        // The first three columns, joined, check the agent name, campaign 1 and the Login state in
        // one assertion. Log_In_Time depends on the clock, so the test only checks that it is a
        // DateTime.
        Assert.Equal("Asha|1|Login", string.Join("|", extension.ItemArray.Take(3)));
        Assert.IsType<DateTime>(extension["Log_In_Time"]);
    }

    [Fact]
    public void LoginRefusesAnUnknownExtensionAndAnEmptyName()
    {
        // Neither refused login starts a session: opening the protected page afterwards sends the
        // browser to login.aspx with Status=Logout.
        Assert.Contains("Extension not found", browser.Login("Asha", "9999"));
        Assert.Contains("Agent name required", browser.Login("", "1001"));
        browser.Get("PreviewDialing.aspx");
        Assert.Contains("/login.aspx?Status=Logout", browser.Url);
    }

    [Fact]
    public void LogoutClearsTheExtensionAndEndsTheSession()
    {
        browser.Login("Asha", "1002");
        browser.Get("logout.aspx");
        Assert.EndsWith("/Login.aspx", browser.Url);
        // Logout must set CRM_State and also null the agent name, so the extension is free for the
        // next agent.
        Assert.Equal("Logout", Db.Scalar("SELECT CRM_State FROM Admin_Extention_Master WHERE Extention_No = '1002'"));
        Assert.Equal(DBNull.Value, Db.Scalar("SELECT Agent_Name FROM Admin_Extention_Master WHERE Extention_No = '1002'"));
        browser.Get("PreviewDialing.aspx");
        Assert.Contains("/login.aspx?Status=Logout", browser.Url);

        // Opened once the session has ended, it still signs out
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // A new HttpClient carries no AUTH cookie and does not follow redirects, so the Set-Cookie
        // header that empties AUTH is read from logout.aspx's own response, sent with no session
        // at all.
        Assert.Contains(http.GetAsync("http://127.0.0.1:8080/logout.aspx").Result.Headers.GetValues("Set-Cookie"), c => c.Contains("AUTH=;"));
    }

    [Fact]
    public void DashboardShowsTheAgentsQaFiguresOverallMonthAndWeek()
    {
        // The agent name is made unique, so only the two audits inserted below are counted.
        // Overall: 2 audits with 40+30=70 of 50+50=100. The audit from 70 days ago falls outside
        // both the month and the week, so the other two grids show 1, 40 and 50.
        string agent = "QA" + Db.NewPhone();
        Db.Exec("INSERT INTO QA_Audit (Agent_Name, Audit_Date, Score, Max_Score) VALUES (@p0, GETDATE(), 40, 50)", agent);
        Db.Exec("INSERT INTO QA_Audit (Agent_Name, Audit_Date, Score, Max_Score) VALUES (@p0, DATEADD(dd, -70, GETDATE()), 30, 50)", agent);
        browser.Login(agent, "1002");
        string page = browser.Get("Dashboard.aspx");
        Assert.Contains("<td>2</td><td>70</td><td>100</td>", Grid(page, "grdDashboard"));
        Assert.Contains("<td>1</td><td>40</td><td>50</td>", Grid(page, "grdDashboard1"));
        Assert.Contains("<td>1</td><td>40</td><td>50</td>", Grid(page, "grdDashboard2"));
    }

    [Fact]
    public void PreviewDialingShowsTheListsAndTheConfiguredSearchFields()
    {
        // Login lands on the preview dialing page, so the lists can be read from the page it
        // returns.
        string page = browser.Login("Asha", "1001");
        Assert.Contains("Ravi Kumar", Names(Grid(page, "gvSearchResults")));
        Assert.DoesNotContain("Arjun Singh", Names(Grid(page, "gvSearchResults")));
        Assert.Equal(new[] { "Meena Iyer" }, Names(Grid(page, "gvFollowUp")));
        Assert.Contains("Arjun Singh", Names(Grid(page, "dgvLatestViewed")));
        Assert.DoesNotContain("9876500003", Grid(page, "dgvLatestViewed"));
        Assert.Contains("background:#EAF2FB", page);
        // Each configured search field has to be on the page as a named form field, whatever its
        // kind.
        foreach (string field in new[] { "Search_Name", "Search_Region", "Search_City", "Search_Groups", "Search_Language", "From_Search_Priority", "Search_Is_VIP", "To_Search_Registered_On", "Search_Call_Remarks", "Search_Branch_Id", "Order_By" })
            Assert.Contains("name=\"" + field + "\"", page);
    }

    [Fact]
    public void SearchRefreshAndAutoRefreshFilterTheRecords()
    {
        // This counts the header cells of the latest viewed grid, so the timer postback at the end
        // can be checked to render the same columns as the first page.
        int Headers(string page) => Regex.Matches(Grid(page, "dgvLatestViewed"), "<th").Count;
        int columns = Headers(browser.Login("Asha", "1001"));
        Assert.Equal(new[] { "Ravi Kumar" }, Names(Search(("Search_Name", "ravi"))));
        // browser.Page holds the last page loaded, here the result of the search that found
        // nothing.
        Search(("Search_Name", "nobody"));
        Assert.Contains("No Records Found", browser.Page);
        // The refresh button also applies the form fields: a phone filter alone narrows the grid
        // to Meena Iyer.
        Assert.Equal(new[] { "Meena Iyer" }, Names(Grid(Post("btnRefresh", new[] { ("Search_Phone_No", "9876500002") }), "gvSearchResults")));

        // "enabled":true appears in the page only after the AutoRefresh box is ticked. The Timer1
        // postback that follows then searches with the name field set and the phone field cleared.
        Assert.DoesNotContain("\"enabled\":true", browser.Page);
        Assert.Contains("\"enabled\":true", browser.Click("PreviewDialing.aspx", "AutoRefresh", ("AutoRefresh", "on")));
        Assert.Equal(new[] { "Meena Iyer" }, Names(Grid(browser.Click("PreviewDialing.aspx", "Timer1", ("Search_Name", "meena"), ("Search_Phone_No", "")), "gvSearchResults")));
        Assert.Equal(columns, Headers(browser.Page));
    }

    [Fact]
    public void SearchAppliesEachKindOfConfiguredField()
    {
        // This one record is built to match each kind of search field: text, list, check box,
        // number range and date range in the master row, the disposition in the campaign mapping,
        // and the remarks in the call log.
        string phone = Db.NewPhone();
        Db.Exec("INSERT INTO Process_2_Master (Phone_No, Name, Priority, Region, City, Groups, Language, Is_VIP, Registered_On, Branch_Id) VALUES (@p0, 'Vip Search', 15, 'South', 'Bengaluru', 'Corporate', 'English', 1, '2025-06-15 10:00:00', 2)", phone);
        var id = Db.Scalar("SELECT Master_Id FROM Process_2_Master WHERE Phone_No = @p0", phone);
        Db.Exec("INSERT INTO Campaign_2_Mapping (Campaign_Id, Customer_Id, Dialed, No_Of_Attempts, Disposition) VALUES (1, @p0, 1, 2, 'Not Interested')", id);
        Db.Exec("INSERT INTO Process_2_Log (Master_Id, Phone_No, Start_Time, CallStatus, Agent_Name, Call_Remarks) VALUES (@p0, @p1, GETDATE(), 'Not Interested', 'Nobody', 'asked for brochure')", id, phone);
        browser.Login("Asha", "1001");
        (string, string)[] vip = { ("Search_Groups", "Corporate"), ("Search_Is_VIP", "on") };

        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip)));
        // Post always sends Search_Groups=Retail, so VIP alone cannot find this Corporate record.
        Assert.Empty(Names(Search(("Search_Is_VIP", "on"))));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(("Search_Groups", "Corporate"), ("Search_Name", "Vip"))));
        Assert.Empty(Names(Search(("Search_Phone_No", "9876500001"), ("Search_Branch_Id", "2"))));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("Search_Region", "South")).Append(("Search_Language", "English")).ToArray())));
        Assert.Empty(Names(Search(vip.Append(("Search_Language", "Hindi")).ToArray())));
        // Priority 15 lies within 14 to 16 but not within 16 to 20. Dates are given as
        // day/month/year, so 15 June 2025 falls inside 01/06/2025 to 30/06/2025 but not inside
        // July.
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("From_Search_Priority", "14")).Append(("To_Search_Priority", "16")).ToArray())));
        Assert.Empty(Names(Search(vip.Append(("From_Search_Priority", "16")).Append(("To_Search_Priority", "20")).ToArray())));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("From_Search_Registered_On", "01/06/2025")).Append(("To_Search_Registered_On", "30/06/2025")).ToArray())));
        Assert.Empty(Names(Search(vip.Append(("From_Search_Registered_On", "01/07/2025")).Append(("To_Search_Registered_On", "30/07/2025")).ToArray())));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("Search_Call_Remarks", "brochure")).ToArray())));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("Search_Disposition", "Not Interested")).ToArray())));
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("Search_Branch_Id", "2")).ToArray())));
        // Asking for master data only still finds the record through its master row.
        Assert.Equal(new[] { "Vip Search" }, Names(Search(vip.Append(("chkMasterDataOnly", "on")).ToArray())));
        // "i" matches both seeded names, and Vip Search as well, but the Retail default leaves Vip
        // Search out. Ordering by Name puts Meena Iyer first, and ticking OrderByAscDsc reverses
        // the order.
        Assert.Equal(new[] { "Meena Iyer", "Ravi Kumar" }, Names(Search(("Search_Name", "i"), ("Order_By", "Name"))));
        Assert.Equal(new[] { "Ravi Kumar", "Meena Iyer" }, Names(Search(("Search_Name", "i"), ("Order_By", "Name"), ("OrderByAscDsc", "on"))));

        // A list box of fixed values has no "--Select--" item: left unselected, it filters nothing
        try
        {
            // With By_Other_DB = 0 the list comes from the comma list in Combo_Value rather than
            // from a query. Logging in again makes the page build its fields anew from the changed
            // row.
            Db.Exec("UPDATE Process_Master SET By_Other_DB = 0, Combo_Value = 'Hindi,English,Tamil' WHERE PID = 2 AND Field_Name = 'Language'");
            browser.Login("Asha", "1001");
            Assert.Equal(new[] { "Vip Search" }, Names(Search(vip)));
            Assert.Empty(Names(Search(vip.Append(("Search_Language", "Hindi")).ToArray())));
        }
        finally
        {
            // This puts back the query that the other tests expect to fill the Language list.
            Db.Exec("UPDATE Process_Master SET By_Other_DB = 1, Combo_Value = @p0 WHERE PID = 2 AND Field_Name = 'Language'", "SELECT 'Hindi', 'Hindi' UNION ALL SELECT 'English', 'English' UNION ALL SELECT 'Tamil', 'Tamil'");
        }
    }

    [Fact]
    public void ChangingTheRegionRefillsTheCityCombo()
    {
        browser.Login("Asha", "1001");
        // Clicking Search_Region posts the region change, and the page comes back with the city
        // list filled for South: --Select-- first, then Chennai and Bengaluru in that order.
        string page = browser.Click("PreviewDialing.aspx", "Search_Region", ("Search_Region", "South"));
        string city = Regex.Match(page, "(?s)name=\"Search_City\".*?</select>").Value;
        Assert.Equal(new[] { "--Select--", "Chennai", "Bengaluru" }, Regex.Matches(city, "<option[^>]*>([^<]*)</option>").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void NewLeadOpensTheCustomerScreenForTheCampaign()
    {
        browser.Login("Asha", "1001");
        Assert.Contains("CallTransfer.aspx?Ofrom=Preview&callmode=new&MasterId=0&Campaign_Id=1", Browser.Opened(browser.Submit("PreviewDialing.aspx", ("imgBtnNewLead", "New Lead"))));
    }

    [Fact]
    public void OpeningARecordSendsItsSrNoOnlyForTheAgentsCampaign()
    {
        browser.Login("Asha", "1001");
        // ctl02 names the first data row of the grid, here Ravi Kumar's. SrNo=1 is sent while the
        // record is shown for the agent's campaign. Once the search is limited to master data
        // only, the same link sends an empty SrNo.
        Assert.Contains("CallTransfer.aspx?callmode=previewdialing&SrNo=1&MasterId=1", Browser.Opened(browser.Click("PreviewDialing.aspx", "gvSearchResults$ctl02$LinkButton2")));
        browser.Submit("PreviewDialing.aspx", ("chkMasterDataOnly", "on"), ("Search_Name", "Ravi"), ("btnSearch", "Search"));
        Assert.Contains("CallTransfer.aspx?callmode=previewdialing&SrNo=&MasterId=1", Browser.Opened(browser.Click("PreviewDialing.aspx", "gvSearchResults$ctl02$LinkButton2")));
    }

    [Fact]
    public void GetIncomingUrlAnswersTheCustomerScreenOfACall()
    {
        browser.Login("Asha", "1002");
        // The extension's call fields are cleared first, so the first question must get an empty
        // answer.
        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = NULL, API_No = NULL, SrNo = NULL WHERE Extention_No = '1002'");
        string Ask() => (string)JObject.Parse(browser.Post("PreviewDialing.aspx/GetIncomingUrl", "{\"Pstate\":\"\"}"))["d"];
        Assert.Equal("", Ask());

        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = '+919876500001' WHERE Extention_No = '1002'");
        // Answering an incoming call also moves the extension's CRM_State to Incoming.
        Assert.Equal("CallTransfer.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=OTg3NjUwMDAwMQ2&Campaign_Id=1&SrNo=0&MasterId=1", Ask());
        Assert.Equal("Incoming", Db.Scalar("SELECT CRM_State FROM Admin_Extention_Master WHERE Extention_No = '1002'"));

        string phone = Db.NewPhone();
        // Two customers share one number, so the call can't be matched to a single record and goes
        // to the intermediate page. An SrNo set on the extension is passed on in the address.
        Db.Exec("INSERT INTO Process_2_Master (Phone_No, Name) VALUES (@p0, 'Twin One')", phone);
        Db.Exec("INSERT INTO Process_2_Master (Phone_No, Name) VALUES (@p0, 'Twin Two')", phone);
        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = @p0 WHERE Extention_No = '1002'", phone);
        Assert.StartsWith("CallTransferIntermediate.aspx?Ofrom=Preview&callmode=incomingcall&Caller_Id=", Ask());
        Db.Exec("UPDATE Admin_Extention_Master SET SrNo = 7 WHERE Extention_No = '1002'");
        Assert.Contains("&SrNo=7&", Ask());

        // The campaign's own address, and the DID's over it
        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = '9876500001', SrNo = NULL WHERE Extention_No = '1002'");
        try
        {
            // With Open_Customize_URL_Only set, the campaign's own address is used: ##Agent_Name##
            // is filled with Asha and the call details are appended.
            Db.Exec("UPDATE Campaign_Master SET Custom_URL = 'Custom.aspx?Agent=##Agent_Name##', Open_Customize_URL_Only = 1 WHERE Campaign_Id = 1");
            Assert.Equal("Custom.aspx?Agent=Asha&callmode=incomingcall&Ofrom=Preview&Campaign_Id=1&SrNo=0&DidNo=&MasterId=1&ExtNo=1002", Ask());
            // The DID 4000 is mapped to script 9, and its address wins over the campaign's, with
            // ##Phone_No## filled from the caller.
            Db.Exec("INSERT INTO Script_Master VALUES (9, 0)");
            Db.Exec("INSERT INTO DID_Master VALUES ('4000', 9, 'Did.aspx?Phone=##Phone_No##')");
            Db.Exec("UPDATE Admin_Extention_Master SET DID_No = '4000' WHERE Extention_No = '1002'");
            Assert.Equal("Did.aspx?Phone=9876500001", Ask());
        }
        finally
        {
            // These configuration rows are shared by all tests, so they are put back even when an
            // assertion fails.
            Db.Exec("UPDATE Campaign_Master SET Custom_URL = NULL, Open_Customize_URL_Only = 0 WHERE Campaign_Id = 1");
            Db.Exec("DELETE FROM DID_Master WHERE DID_No = '4000'");
            Db.Exec("DELETE FROM Script_Master WHERE Script_Id = 9");
        }
        // This leaves extension 1002 with no call pending for the tests that log in on it later.
        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = NULL, SrNo = NULL, DID_No = NULL WHERE Extention_No = '1002'");
    }
}
