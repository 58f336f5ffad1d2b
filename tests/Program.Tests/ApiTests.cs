/*
 * Exercises the application's HTTP endpoints for lead pushes, auth-id lookups, an IM status count
 * and an empty API page, checking both the JSON answers and the rows the server writes. Each test
 * sends requests through one Browser and then reads the database directly with Db to confirm
 * inserts, updates and log rows. Lead pushes build their query with Lead, which supplies every
 * field the validator demands, so a test only appends or swaps the part it studies. Fresh numbers
 * from Db.NewPhone keep each test's customer apart from rows left by earlier runs.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests;

// SQLServer.aspx (lead push), AuthIdsResponse.aspx, JalraBex/getIMStatus.aspx and dynamicappapi.aspx
public class ApiTests
{
    /// <summary>
    /// Each test gets a new class instance and so its own Browser, with no cookies or last page
    /// carried over from another test.
    /// </summary>
    readonly Browser browser = new();

    /// <summary>
    /// Sends the query as a GET to the lead push page and parses the whole body as one JSON object,
    /// so an HTML or empty answer throws here rather than failing an assertion.
    /// </summary>
    JObject Push(string query) => JObject.Parse(browser.Get("SQLServer.aspx?" + query));

    /// <summary>
    /// Extra fields are appended raw, so callers must start them with an ampersand and
    /// percent-encode any reserved characters themselves.
    /// </summary>
    static string Lead(string phone, string more = "") => "PhoneNo=" + phone + "&Name=Asha&Priority=5&Region=North&Groups=Retail" + more;

    [Fact]
    public void DynamicAppApiOpensAnEmptyPage()
    {
        // Trim lets whitespace around the body pass, while any markup or text makes the test fail.
        Assert.Equal("", browser.Get("dynamicappapi.aspx").Trim());
    }

    [Fact]
    public void LeadPushAddsTheCustomerWithMappingFileAndLog()
    {
        string phone = Db.NewPhone();
        var answer = Push(Lead(phone, "&Email=asha@example.com"));
        Assert.Equal("Success", (string)answer["response"]);
        Assert.Equal("200", (string)answer["response_code"]);
        // Skip(1) drops Master_Id so the join compares the pushed name, email, region and groups
        // plus the Lead_source the server fills in.
        var customer = Db.Rows("SELECT Master_Id, Name, Email, Region, Groups, Lead_source FROM Process_2_Master WHERE Phone_No = @p0", phone).Rows[0];
        Assert.Equal("Asha|asha@example.com|North|Retail|API", string.Join("|", customer.ItemArray.Skip(1)));
        // The mapping row ties the new customer to a campaign and a file; both are checked below.
        var mapping = Db.Rows("SELECT Campaign_Id, File_Id, Dialed FROM Campaign_2_Mapping WHERE Customer_Id = @p0", customer["Master_Id"]).Rows[0];
        Assert.Equal(1, mapping["Campaign_Id"]);
        Assert.Equal("External Interface", Db.Scalar("SELECT SAN_FileName FROM Process_2_Master WHERE Phone_No = @p0", phone));
        Assert.NotNull(Db.Scalar("SELECT File_Name FROM File_2_Master WHERE File_Id = @p0", mapping["File_Id"]));
        // Exactly one API log row is expected for this phone, so a push that logged twice would
        // fail.
        Assert.Equal(1, Db.Scalar("SELECT COUNT(*) FROM Rendaro_Api_Log WHERE Phone_No = @p0", phone));
        Assert.Equal(false, Db.Scalar("SELECT SAN_DNC FROM Process_2_Master WHERE Phone_No = @p0", phone));

        // A fixed number rather than a fresh one; the test expects the server to set SAN_DNC for
        // it, where the fresh number above stayed false.
        Push(Lead("9000000001"));
        Assert.Equal(true, Db.Scalar("SELECT SAN_DNC FROM Process_2_Master WHERE Phone_No = '9000000001'"));

        // A value may hold an encoded & or =; a name that is no field of the process is left out
        phone = Db.NewPhone();
        // %26 and %3D decode to & and =, so the stored city must keep them inside its value
        // instead of splitting into new fields; the row read back must also have an empty
        // Lead_Status.
        Assert.Equal("200", (string)Push(Lead(phone, "&City=Delhi%26NCR%3D1&Lead_Status=Close"))["response_code"]);
        Assert.Equal("Delhi&NCR=1|", string.Join("|", Db.Rows("SELECT City, Lead_Status FROM Process_2_Master WHERE Phone_No = @p0", phone).Rows[0].ItemArray));

        // A callback sets the time it asks for
        phone = Db.NewPhone();
        // CallBackDateTime is sent month first, so 12/20 must come back as month 12, day 20.
        Assert.Equal("200", (string)Push(Lead(phone, "&SetCallBack=1&CallBackDateTime=12/20/2026 10:30"))["response_code"]);
        // DateTime values are formatted to minutes before joining, so stored seconds and the
        // culture's date format do not affect the comparison.
        Assert.Equal(phone + "|2026-12-20 10:30", string.Join("|", Db.Rows("SELECT Call_Again_PhoneNo, Call_Again_Time FROM Campaign_2_Mapping JOIN Process_2_Master ON Master_Id = Customer_Id WHERE Phone_No = @p0", phone).Rows[0].ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : v)));
    }

    /// <summary>
    /// Each case adds one more valid field than the one before, so it is rejected on exactly the
    /// first field still missing or bad, with its own code in response_code and the field name in
    /// rejectColumn.
    /// </summary>
    [Theory]
    [InlineData("", "102", "PhoneNo")]
    [InlineData("PhoneNo=12345&Name=A", "103", "PhoneNo")]
    [InlineData("PhoneNo=9876501234", "104", "Name")]
    [InlineData("PhoneNo=9876501234&Name=A$", "105", "Name")]
    [InlineData("PhoneNo=9876501234&Name=A&Email=bad@", "106", "Email")]
    [InlineData("PhoneNo=9876501234&Name=A", "110", "Priority")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=high", "111", "Priority")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=21", "112", "Priority")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=5&Referred_Phone_No=111", "113", "Referred_Phone_No")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=5", "114", "Region")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=5&Region=N-1", "115", "Region")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=5&Region=North", "116", "Groups")]
    [InlineData("PhoneNo=9876501234&Name=A&Priority=5&Region=North&Groups=R%26D", "117", "Groups")]
    public void LeadPushRejectsEachInvalidField(string query, string code, string field)
    {
        var answer = Push(query);
        Assert.Equal(code, (string)answer["response_code"]);
        Assert.Equal(field, (string)answer["rejectColumn"]);
        // Every case uses the same phone, so a count of zero proves no rejected push ever wrote a
        // customer row for it.
        Assert.Equal(0, Db.Scalar("SELECT COUNT(*) FROM Process_2_Master WHERE Phone_No = '9876501234'"));
    }

    [Fact]
    public void LeadPushUpdatesAKnownPhoneClosesAtPriority20AndReopens()
    {
        string phone = Db.NewPhone();
        Push(Lead(phone));
        // A second push for a known phone answers 201 and updates the existing row; the count
        // checks the region changed without a second row.
        var again = Push(Lead(phone).Replace("Region=North", "Region=South"));
        Assert.Equal("201", (string)again["response_code"]);
        Assert.Equal(1, Db.Scalar("SELECT COUNT(*) FROM Process_2_Master WHERE Phone_No = @p0 AND Region = 'South'", phone));

        // Priority 20 is the highest accepted value (21 is rejected above) and is expected to
        // close the lead in both the call log and the mapping.
        Assert.Equal("201", (string)Push(Lead(phone).Replace("Priority=5", "Priority=20"))["response_code"]);
        var id = Db.Scalar("SELECT Master_Id FROM Process_2_Master WHERE Phone_No = @p0", phone);
        Assert.Equal("Close", Db.Scalar("SELECT CallStatus FROM Process_2_Log WHERE Master_Id = @p0", id));
        Assert.Equal("Close", Db.Scalar("SELECT Disposition FROM Campaign_2_Mapping WHERE Customer_Id = @p0", id));

        // Closing the lead directly sets up the reopen path: the next ordinary push must set
        // Lead_Status to Reopen and the callback type to Reopen Callback.
        Db.Exec("UPDATE Process_2_Master SET Lead_Status = 'Close' WHERE Master_Id = @p0", id);
        Push(Lead(phone));
        Assert.Equal("Reopen", Db.Scalar("SELECT Lead_Status FROM Process_2_Master WHERE Master_Id = @p0", id));
        Assert.Equal("Reopen Callback", Db.Scalar("SELECT Call_Again_Type FROM Campaign_2_Mapping WHERE Customer_Id = @p0", id));
    }

    [Fact]
    public void LeadPushRefusesAPhoneHeldAsAnotherCustomersAlternateNumber()
    {
        string phone = Db.NewPhone(), other = Db.NewPhone();
        // The first push stores phone only as the other customer's alternate number, so phone has
        // no row of its own yet.
        Push(Lead(other, "&Alternatenumber=" + phone));
        Assert.Equal(phone, Db.Scalar("SELECT Alternatenumber FROM Process_2_Master WHERE Phone_No = @p0", other));
        var answer = Push(Lead(phone));
        Assert.Equal("118", (string)answer["response_code"]);
        Assert.Equal(0, Db.Scalar("SELECT COUNT(*) FROM Process_2_Master WHERE Phone_No = @p0", phone));
    }

    [Fact]
    public void AuthIdsAnswerEachIdsLatestCallAndLogIt()
    {
        // The T prefix on a fresh number gives an auth id no earlier run has inserted.
        string id = "T" + Db.NewPhone();
        Db.Exec("INSERT INTO Process_4_Master (LEAP_AUTH_ID, Phone_No) VALUES (@p0, '9876555555')", id);
        var master = Db.Scalar("SELECT Master_Id FROM Process_4_Master WHERE LEAP_AUTH_ID = @p0", id);
        // Two calls for one master: only the later one, with hangup code 17, may shape the answer,
        // so the older row's CallStatus must be ignored.
        Db.Exec("INSERT INTO Process_4_Log (Master_Id, Phone_No, Start_Time, CallStatus) VALUES (@p0, '9876555555', '2026-12-01 10:00:00', 'Old')", master);
        Db.Exec("INSERT INTO Process_4_Log (Master_Id, Phone_No, Start_Time, HangupCause_Code) VALUES (@p0, '9876555555', '2026-12-02 10:00:00', 17)", master);
        // Counted before the request so the check below measures only the rows this request adds.
        int logged = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM JALRABEX_LOG"));

        // A1 is expected to match existing data, the middle id is the one just inserted, and B'2
        // carries a quote and matches nothing, so it must come back with NAN fields instead of
        // breaking the lookup.
        var answer = JArray.Parse(browser.Post("AuthIdsResponse.aspx", "{\"Authids\":[\"A1\",\"" + id + "\",\"B'2\"]}"));
        Assert.Equal("A1|Verified|9876544444", string.Join("|", answer[0]["Authid"], answer[0]["Disposition"], answer[0]["MobileNo"]));
        Assert.Equal("17-User Busy", (string)answer[1]["Disposition"]);
        Assert.Equal("B'2|NAN|NAN", string.Join("|", answer[2]["Authid"], answer[2]["Disposition"], answer[2]["CallTime"]));
        // One log row per requested id, unknown ids included.
        Assert.Equal(logged + 3, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM JALRABEX_LOG")));

        // Once the latest call has no hangup code, its disposition is expected to fall back to
        // WIP.
        Db.Exec("UPDATE Process_4_Log SET HangupCause_Code = NULL WHERE Master_Id = @p0", master);
        Assert.Equal("WIP", (string)JArray.Parse(browser.Post("AuthIdsResponse.aspx", "{\"Authids\":[\"" + id + "\"]}"))[0]["Disposition"]);
    }

    [Fact]
    public void AuthIdsAnswerOneErrorForABodyThatIsNotTheirJson()
    {
        // The body is valid JSON but has no Authids, and the answer must still be a one-element
        // array whose disposition carries the error text.
        var answer = JArray.Parse(browser.Post("AuthIdsResponse.aspx", "{\"Other\":1}"));
        Assert.Single(answer);
        Assert.StartsWith("Error :", (string)answer[0]["Disposition"]);
    }

    [Fact]
    public void ImStatusCountsTheCallsOfProcess1ByStatus()
    {
        // The inserted Busy call guarantees at least one group; expected counts are read after it,
        // so both sides count the same rows.
        Db.Exec("INSERT INTO Process_1_Log (Phone_No, Start_Time, CallStatus) VALUES ('9876566666', GETDATE(), 'Busy')");
        var expected = Db.Rows("SELECT CallStatus, COUNT(*) FROM Process_1_Log GROUP BY CallStatus");
        var answer = JArray.Parse(browser.Get("JalraBex/getIMStatus.aspx"));
        Assert.Equal(expected.Rows.Count, answer.Count);
        foreach (System.Data.DataRow row in expected.Rows)
            Assert.Equal(Convert.ToInt32(row[1]), (int)answer.Single(a => (string)a["CallStatus"] == (string)row[0])["Total"]);
    }
}
