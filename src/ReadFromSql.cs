/*
 * Pushes live agent status to browser clients over a SignalR hub named notificationHub. A client
 * first calls sendNotifications with its extension number, and its SignalR connection id is stored
 * on that row of Admin_Extention_Master. A static one-second timer then re-reads every agent row.
 * For each stored connection that the transport still reports as alive, it sends clock, state and
 * break timers plus any pending admin notice, then a state or "CallBack" notification, and finally
 * clears the notices it delivered. SendNot is a second push path driven by a SqlDependency, and it
 * re-registers itself each time a change notification arrives.
 */
using System;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data.Sql;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using System.Data;




/// <summary>
/// Clients reach the hub by this name, and its method by the name sendNotifications, so both
/// strings must match the client script.
/// </summary>
[HubName("notificationHub")]
public class ReadFromSql : Hub
{
    System.Timers.Timer _timer;

    /// <summary>
    /// Shared helper for data access; the static timer path makes its own instance because it
    /// cannot reach this field.
    /// </summary>
    FunctionClass FunctionClassObj = new FunctionClass();

    // Here Connection Id is saved in DataBase For every login User

    [HubMethodName("sendNotifications")]
    public void SendNotifications(string UserId)
    {
        // The id is unique to this browser connection and changes on every reconnect, which is why
        // the client must call this method again after connecting.
        string connectionId = Context.ConnectionId;

        // Stores the id on the row whose Extention_No matches UserId; if no row matches, nothing
        // is stored, and the timer loop never reaches this client.
        FunctionClassObj.ExecuteCommand("Update Admin_Extention_Master SET Connection_Id='" + SqlQuote(connectionId) + "' WHERE Extention_No='" + SqlQuote(UserId) + "'");
    }


    // Here Sql Dependency Function is called

    public void SendNot()
    {
        using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
        {
            // The column list is kept to a plain single-table select because query notifications
            // accept only such statements.
            string query = "select Connection_Id,CRM_State,State_Time,Last_Time FROM [dbo].ADMIN_EXTENTION_MASTER where Agent_Name is not null";
            con.Open();

            using (SqlCommand cmd = new SqlCommand(query, con))
            {
                try
                {
                    // The command's notification request is cleared so that the SqlDependency
                    // created next can attach its own.
                    cmd.Notification = null;
                    DataTable table = new DataTable();
                    SqlDependency dependency = new SqlDependency(cmd);
                    // The handler fires at most once for this registration; Dependency_OnChange
                    // calls SendNot again, which builds a new dependency for the next change.
                    dependency.OnChange += new OnChangeEventHandler(Dependency_OnChange);

                    if (con.State == System.Data.ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // The notification subscription is registered when the reader executes, so
                        // running the command both reads the rows and arms the dependency.
                        table.Load(reader);

                        if (table.Rows.Count > 0)
                        {
                            // The hub context is used because this code can run outside a client
                            // call, where no caller is available.
                            var context = GlobalHost.ConnectionManager.GetHubContext<ReadFromSql>();
                            for (int i = 0; table.Rows.Count > i; i++)
                            {

                                // Sending Data to JS file From C#

                                if (table.Rows[i]["Connection_Id"].ToString() != "")
                                {
                                    // Sends the server's current time, formatted with a long month
                                    // name and a 12-hour clock, along with the row's Last_Time as
                                    // text.
                                    context.Clients.Client(table.Rows[i]["Connection_Id"].ToString()).receiveTime(DateTime.Now.ToString("dd MMMM , yyyy hh : mm : ss tt"),
                                        table.Rows[i]["Last_Time"].ToString());
                                }
                            }
                        }
                    }

                    con.Close();
                }
                catch (Exception e)
                {
                    throw;
                }

            }


        }



    }



    // Function to convert Datatable data to string 

    public static string DatatableToString(DataTable dt)
    {
        // An empty result means no row had a usable first-column value.
        string result = "";
        for (int i = 0; dt.Rows.Count > i; i++)
        {
            
            // Skips rows whose first column is empty or reads "NULL" in any case; for example,
            // first-column values "a", "", "null", "b" give "a,b".
            if (dt.Rows[i][0].ToString() != "" && dt.Rows[i][0].ToString().ToUpper() != "NULL")
            {
                if (result == "")
                {
                    result = dt.Rows[i][0].ToString();

                }
                else
                {
                    result = result + "," + dt.Rows[i][0].ToString();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Disconnects are not recorded, so a stale Connection_Id can stay in the table; the timer
    /// guards against this with its heartbeat check.
    /// </summary>
    public override Task OnDisconnected(bool stopCalled)
    {
        return base.OnDisconnected(stopCalled);
    }

    public override Task OnConnected()
    {
        return base.OnConnected();
    }

    private void Dependency_OnChange(object sender, SqlNotificationEventArgs e)
    {
        // Other notification types, such as subscription errors, are ignored and do not trigger a
        // new read or registration.
        if (e.Type == SqlNotificationType.Change)
        {
            SendNot();
        }
    }

    // Doubles single quotes so a value can sit inside a SQL string literal
    private static string SqlQuote(string value)
    {
        // Null becomes an empty string, and it's becomes it''s, so the value stays inside one SQL
        // string literal.
        return value == null ? "" : value.Replace("'", "''");
    }
    
    /// <summary>
    /// Runs once per application domain, before the hub type is first used, so only a single
    /// polling timer is created however many hub instances exist.
    /// </summary>
    static ReadFromSql()
    {
        // Create a timer with a one second interval.
        System.Timers.Timer timer = new System.Timers.Timer(1000);
        // Hook up the Elapsed event for the timer. 
        timer.Elapsed += Timer_Elapsed;
        timer.Interval = 1000;
        timer.Enabled = true;
    }

    /// <summary>
    /// Runs on a thread-pool thread every second, with no caller context, so every push goes
    /// through the global hub context.
    /// </summary>
    private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            FunctionClass FunctionClassObj = new FunctionClass();
            // StateTime is the time since State_time, formatted as hh:mm:ss; for example, 125
            // seconds gives "00:02:05". BREAKTime is Break_Time minutes minus the elapsed seconds;
            // for example, Break_Time 5 with 360 seconds elapsed gives -60, shown as "-00:01:00".
            // Call_back_Interval_Time falls back to 60 when it is not positive, and STime holds
            // the raw elapsed seconds.
            DataTable dt = FunctionClassObj.GetData("select notification_Sender,Admin_notification,Agent_Name,Extention_No,Process.PID,State,CRM_State,Connection_Id,State_time,Caller_Id,API_No,'<b>State :</b>' + CRM_State + '   <b>Time :</b>' + CONVERT(varchar(8), DATEADD(SS, DATEDIFF(SS, State_time, GETDATE()), 0), 114)  StateTime ,CASE WHEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) < 0  THEN '-' + CONVERT(varchar(8), DATEADD(SS, ( CASE WHEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) < 0 THEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) * -1 ELSE(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) END), 0), 114) ELSE CONVERT(varchar(8), DATEADD(SS, (Break_Time * 60 - DateDiff(ss, State_Time, Getdate())), 0), 114) END BREAKTime,Break_Time,  CASE WHEN Manual_On=1 THEN No_Callback_On_Manual ELSE Manual_On END NOCAllBAckONManual,Stop_Call_Back, CASE WHEN Call_back_Interval_Time>0 THEN Call_back_Interval_Time ELSE 60 END Call_back_Interval_Time, DATEDIFF(ss, State_Time, GETDATE()) STime from Admin_Extention_Master  JOIN Campaign_Master ON Campaign_Master.Campaign_Id=Admin_Extention_Master.Campaign_Id JOIN Process ON Process.pid = Campaign_Master.Process_Id LEFT JOIN Agent_Break_Master ON Admin_Extention_Master.Break_Id = Agent_Break_Master.Break_Id where Agent_Name is not null");
                    if (dt.Rows.Count > 0)
                    {
                        var context = GlobalHost.ConnectionManager.GetHubContext<ReadFromSql>();

                        // Builds a quoted, comma-separated list of extensions whose admin notice
                        // was sent in this tick, such as '101','102', for a single update after
                        // the loop.
                        string extensions = "";
                        // Sending Data to JS file From C#
                        for (int i = 0; dt.Rows.Count > i; i++)
                        {
                            if (dt.Rows[i]["Connection_Id"].ToString() != "")
                            {
                            var heartbeat = GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>();
                            // Looks up the stored id among the connections the transport currently
                            // tracks, so ids left behind by closed browsers are skipped.
                            var foundConnection = heartbeat.GetConnections().FirstOrDefault(c => c.ConnectionId == dt.Rows[i]["Connection_Id"].ToString());
                            // Errors are caught per row, so a failure on one agent, such as a flag
                            // value that doesn't parse as a boolean, skips the rest of that row
                            // while the others still get their updates.
                            try
                            {
                                if (foundConnection != null && foundConnection.IsAlive)
                                {

                                    // Client arguments in order are: the current time, the break
                                    // countdown, the state timer, the admin notice and its sender.
                                    context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).receiveTime(DateTime.Now.ToString("dd MMMM , yyyy hh : mm : ss tt"),
                                        dt.Rows[i]["BREAKTime"].ToString(), dt.Rows[i]["StateTime"].ToString(), dt.Rows[i]["Admin_notification"].ToString(),dt.Rows[i]["notification_Sender"].ToString());
                                    // Only extensions that actually had a notice delivered are
                                    // queued for clearing; a row whose connection isn't alive
                                    // keeps its notice until a later tick.
                                    if (dt.Rows[i]["Admin_notification"].ToString() != "")
                                    {
                                        if (extensions == "")
                                        {
                                            extensions = extensions + "'" + SqlQuote(dt.Rows[i]["Extention_No"].ToString()) + "'";
                                        }
                                        else
                                        {
                                            extensions = extensions + ",'" + SqlQuote(dt.Rows[i]["Extention_No"].ToString()) + "'";
                                        }
                                    }

                                    // Agents on break get only the timer push above, with no state
                                    // or callback notification.
                                    if (dt.Rows[i]["CRM_State"].ToString() != "Break")
                                    {
                                        // An agent with an API number or caller id already has a
                                        // call in hand, so only its current State is sent.
                                        if(dt.Rows[i]["API_NO"].ToString() !="" || dt.Rows[i]["Caller_Id"].ToString() != "")
                                        {
                                            context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString());
                                        }
                                        else
                                        {
                                            // Joins this extension's ACD campaign ids with commas,
                                            // for example 3 and 7 give "3,7"; DefaultIfEmpty turns
                                            // the no-row case into "" instead of letting Aggregate
                                            // throw.
                                            string campaignIds = FunctionClassObj.GetData("SELECT Campaign_Id FROM Extention_ACD WHERE Extention_No='" + SqlQuote(dt.Rows[i]["Extention_No"].ToString()) + "'").AsEnumerable()
                                               .Select(row => row["Campaign_Id"].ToString()).DefaultIfEmpty("")
                                               .Aggregate((s1, s2) => s1 + "," + s2);
                                            // A callback is looked up only when callbacks are
                                            // allowed in manual mode and not stopped, and the
                                            // agent has been in its state longer than the
                                            // interval; for example, with the default 60, STime 61
                                            // qualifies but 60 does not.
                                            if (Convert.ToBoolean(dt.Rows[i]["NOCAllBAckONManual"].ToString()) == false && Convert.ToBoolean(dt.Rows[i]["Stop_Call_Back"].ToString()) == false && FunctionClassObj.StringToInt(dt.Rows[i]["Call_back_Interval_Time"].ToString()) < FunctionClassObj.StringToInt(dt.Rows[i]["sTime"].ToString()))
                                            {
                                                // The stored procedure receives the process id, the
                                                // campaign list and the agent name, and any row it
                                                // returns counts as a pending callback.
                                                DataTable ticket = FunctionClassObj.GetData("getCallBack @ProcessId = '" + SqlQuote(dt.Rows[i]["PId"].ToString()) + "',@CampaignId = '" + SqlQuote(campaignIds) + "',@AgentName = '" + SqlQuote(dt.Rows[i]["Agent_Name"].ToString()) + "'");
                                                if (ticket.Rows.Count > 0)
                                                {
                                                    context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification("CallBack");
                                                }
                                                else
                                                {
                                                    context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString());
                                                }
                                            }
                                            else
                                            {
                                                context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString());
                                            }
                                            
                                        }
                                    }
                                }
                                
                            }
                            catch
                            {

                            }
                            }
                        }
                        // Clearing runs only after the whole loop, so every notice is sent before
                        // it is nulled, and none is sent twice on the next tick.
                        if (extensions != "")
                        {
                            FunctionClassObj.ExecuteCommand("UPDATE ADMIN_EXTENTION_MASTER SET Admin_notification=NULL,notification_Sender=null WHERE Extention_No IN(" + extensions + ")");
                        }
                    }
            }
            catch
            {

            }
    }
}
