/*
 * Exercises the notification hub through the transport endpoints under signalr/: connect opens a
 * connection, send invokes a hub method, and poll returns the client calls the server has queued.
 * A connection registers its extension with sendNotifications, after which the server pushes
 * receiveTime and RecieveNotification calls; tests change the extension's row, wait a set time,
 * then poll and inspect what was queued. Timing carries the tests: waits over a second let at
 * least one push cycle run, and a poll with its result thrown away empties the queue before the
 * window being checked.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests;

// The notification hub (ReadFromSql, "notificationHub") through the SignalR stand-in's transport under signalr/
public class HubTests
{
    readonly Browser browser = new();

    /// <summary>
    /// Every request is a POST naming the hub; connect answers a JSON object and poll a JSON array.
    /// </summary>
    JToken Call(string action, string query, string body = "") => JToken.Parse(browser.Post("signalr/" + action + "?hub=notificationHub&" + query, body));

    string Connect(string extension)
    {
        string id = (string)Call("connect", "")["ConnectionId"];
        // The body is the JSON array of hub method arguments, here just the extension number.
        Call("send", "method=sendNotifications&connectionId=" + id, "[\"" + extension + "\"]");
        return id;
    }

    JArray Poll(string id, int waitMs)
    {
        // Sleeping before the poll gives the server time to queue the pushes of that interval.
        Thread.Sleep(waitMs);
        return (JArray)Call("poll", "connectionId=" + id);
    }

    /// <summary>
    /// Keeps RecieveNotification calls, spelled as the hub sends them, and returns each first
    /// argument, the state name.
    /// </summary>
    static string[] Notifications(JArray calls) => calls.Where(c => (string)c["M"] == "RecieveNotification").Select(c => (string)c["A"][0]).ToArray();

    [Fact]
    public void SendNotificationsStoresTheConnectionOnTheExtension()
    {
        string id = Connect("1002");
        Assert.Equal(id, Db.Scalar("SELECT Connection_Id FROM Admin_Extention_Master WHERE Extention_No = '1002'"));
    }

    [Fact]
    public void EverySecondTheSignedInAgentGetsTimeStateAndNotifications()
    {
        browser.Login("Asha", "1002");
        // Clearing caller and API numbers and setting Ready gives every push below a known
        // starting state.
        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = NULL, API_No = NULL, State = 'Ready' WHERE Extention_No = '1002'");
        string id = Connect("1002");
        Db.Exec("UPDATE Admin_Extention_Master SET Admin_notification = 'Team meeting', notification_Sender = 'Admin' WHERE Extention_No = '1002'");
        var calls = Poll(id, 3000);
        var times = calls.Where(c => (string)c["M"] == "receiveTime").ToList();
        Assert.Matches(@"^\d\d \w+ , \d{4} \d\d : \d\d : \d\d [AP]M$", (string)times[0]["A"][0]);
        // Argument 2 is expected to show the Login state with under a minute elapsed.
        Assert.Matches(@"^<b>State :</b>Login   <b>Time :</b>00:00:\d\d$", (string)times[0]["A"][2]);
        Assert.Contains(times, t => (string)t["A"][3] == "Team meeting" && (string)t["A"][4] == "Admin");
        // The admin notification is delivered and then cleared from the row, so it is not pushed
        // again.
        Assert.Equal(DBNull.Value, Db.Scalar("SELECT Admin_notification FROM Admin_Extention_Master WHERE Extention_No = '1002'"));
        Assert.Contains("Ready", Notifications(calls));

        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = '9876500001', State = 'Talking' WHERE Extention_No = '1002'");
        calls = Poll(id, 1500);
        Assert.Contains("Talking", Notifications(calls));
        // While talking, no receiveTime call may carry notification text in argument 3.
        Assert.DoesNotContain(calls, c => (string)c["M"] == "receiveTime" && (string)c["A"][3] != "");

        Db.Exec("UPDATE Admin_Extention_Master SET Caller_Id = NULL, State = 'Ready', State_Time = DATEADD(ss, -120, GETDATE()) WHERE Extention_No = '1002'");
        // The zero-wait poll drops calls queued before the backdated State_Time, so only pushes
        // after it are checked.
        Poll(id, 0);
        Assert.Contains("CallBack", Notifications(Poll(id, 1500)));
        Db.Exec("UPDATE Admin_Extention_Master SET Stop_Call_Back = 1 WHERE Extention_No = '1002'");
        // This poll discards calls queued before the Stop_Call_Back flag took effect.
        Poll(id, 1100);
        Assert.DoesNotContain("CallBack", Notifications(Poll(id, 1500)));

        Db.Exec("UPDATE Admin_Extention_Master SET Stop_Call_Back = 0, CRM_State = 'Break', Break_Id = 1, State_Time = DATEADD(ss, -960, GETDATE()) WHERE Extention_No = '1002'");
        Poll(id, 1100);
        calls = Poll(id, 1500);
        Assert.Empty(Notifications(calls));
        // With the break state and a backdated State_Time, argument 1 is expected to be a negative
        // time beginning -00:01:0.
        Assert.StartsWith("-00:01:0", (string)calls.First(c => (string)c["M"] == "receiveTime")["A"][1]);
        Db.Exec("UPDATE Admin_Extention_Master SET CRM_State = 'Ready', Break_Id = NULL WHERE Extention_No = '1002'");

        // An extension on no ACD campaign still gets its state
        Db.Exec("DELETE FROM Extention_ACD WHERE Extention_No = '1002'");
        Poll(id, 1100);
        Assert.Contains("Ready", Notifications(Poll(id, 1500)));
        // Restores the ACD row so later tests see the extension as seeded.
        Db.Exec("INSERT INTO Extention_ACD VALUES ('1002', 1)");

        // Once it stops polling, the connection is taken as gone after five seconds and gets nothing more
        calls = Poll(id, 8000);
        // Parses with the clock text's own pattern, so a format change fails here; the newest
        // queued time must be over two seconds old.
        var last = calls.Where(c => (string)c["M"] == "receiveTime").Max(c => DateTime.ParseExact((string)c["A"][0], "dd MMMM , yyyy hh : mm : ss tt", System.Globalization.CultureInfo.InvariantCulture));
        Assert.True(DateTime.Now - last > TimeSpan.FromSeconds(2));
    }

    [Fact]
    public void SendNotPushesTheTimeAndLastTimeToSignedInAgents()
    {
        browser.Login("Asha", "1002");
        Db.Exec("UPDATE Admin_Extention_Master SET Last_Time = '2026-12-01 08:30:00' WHERE Extention_No = '1002'");
        string id = Connect("1002");
        // Empties the queue so Pushed sees only what SendNot produces.
        Poll(id, 0);
        Call("send", "method=SendNot&connectionId=" + id, "[]");
        // SendNot's pushes are receiveTime calls with exactly two arguments; SingleOrDefault gives
        // null when none came and throws when more than one did.
        JToken Pushed(JArray calls) => calls.Where(c => (string)c["M"] == "receiveTime" && ((JArray)c["A"]).Count == 2).SingleOrDefault();
        Assert.Contains("08:30:00", (string)Pushed(Poll(id, 0))["A"][1]);

        // Its SqlDependency pushes again when the table it reads changes, and only then
        Db.Exec("UPDATE Campaign_Master SET Campaign_Name = Campaign_Name");
        // A change to another table must not cause a push.
        Assert.Null(Pushed(Poll(id, 1500)));
        Db.Exec("UPDATE Admin_Extention_Master SET Last_Time = '2026-12-02 09:45:00' WHERE Extention_No = '1002'");
        Assert.Contains("09:45:00", (string)Pushed(Poll(id, 1500))["A"][1]);
    }
}
