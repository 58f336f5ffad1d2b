/*
 * Takes a posted JSON list of auth ids, looks up the latest call log entry for each in one SQL
 * query, and writes back a JSON array with disposition, call time and phone number per id. The raw
 * request body is read on first load only, the ids become a quoted IN list, and the result table
 * is then filtered once per requested id. Each entry in the response list is logged to a table
 * before the JSON is written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json;

public partial class AuthIdsResponse : System.Web.UI.Page
    
{
 
   FunctionClass FunctionClassObj = new FunctionClass();
   /// <summary>
   /// Spliced into every table name, so this value picks which Process_N_Master and Process_N_Log
   /// tables are queried.
   /// </summary>
   string PID = "4"; 
   public class reqClass
    {
        public List<string> Authids { get; set; }
    }
    public class resClass
    {
       
        public string Authid { get; set; }
        public string Disposition { get; set; }
        public string CallTime { get; set; }
        public string MobileNo { get; set; }
    }
    private static string SqlQuote(string value)
    {
        // Doubles single quotes so the value can sit inside a SQL string literal, e.g. O'Neil
        // becomes O''Neil; null passes through as null.
        return value == null ? null : value.Replace("'", "''");
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        List<resClass> AuthIdResponseList = new  List<resClass>();
        resClass errorResponse = new resClass(); 

        try
        {
            if (!IsPostBack)
            {
                string postedText = "";
                using (StreamReader inputStreamReader = new StreamReader(Request.InputStream))
                {
                    postedText = inputStreamReader.ReadToEnd();
                }
                if (postedText != "")
                {
                    reqClass authIdRequest = JsonConvert.DeserializeObject<reqClass>(postedText);
                    // With the quotes the query adds around it, ["A","B"] gives IN('A','B'); an
                    // empty list gives "" and the query is skipped.
                    string Authids = String.Join("','",authIdRequest.Authids.ConvertAll(SqlQuote));
                    if (Authids != "")
                    {
                        // The inner query takes the highest LOG_ID per auth id, then joins back to
                        // that log row; a null CallStatus is replaced by hangup code and cause
                        // text.
                        DataTable dt = FunctionClassObj.GetData("SELECT LEAP_AUTH_ID, CASE WHEN CallStatus is NULL then CONVERT(Varchar,HangupCause_Master.HangupCause_Code)+'-'+Hangup_Cause ELSE CallStatus END CallStatus,Phone_No,Start_Time FROM("+
                            "  SELECT LEAP_AUTH_ID, MAX(LOG_ID) MAX_LOG_ID FROM Process_"+PID+"_Master LEFT JOIN Process_"+PID+"_Log ON Process_"+PID+"_Master.Master_Id = Process_"+PID+"_Log.Master_Id WHERE LEAP_AUTH_ID IN('" + Authids + "') GROUP BY LEAP_AUTH_ID )"+
                            " AS T1 LEFT JOIN PROCESS_"+PID+"_LOG ON T1.MAX_LOG_ID = Process_"+PID+"_Log.Log_Id  LEFT JOIN HangupCause_Master on HangupCause_Master.HangupCause_Code=Process_"+PID+"_Log.HangupCause_Code");
                        
                        for (int i = 0; authIdRequest.Authids.Count > i; i++)
                        {
                            resClass resObj = new resClass();
                            // Filtering per requested id makes the output follow request order,
                            // repeating duplicates.
                            DataTable dtSelect = FunctionClassObj.FilterRecords(dt, "LEAP_AUTH_ID='" + SqlQuote(authIdRequest.Authids[i]) + "'");
                            if (dtSelect.Rows.Count > 0)
                            {
                                resObj.Authid = dtSelect.Rows[0]["LEAP_AUTH_ID"].ToString();
                                // A blank status, as when an id has no log row, is reported as
                                // WIP.
                                resObj.Disposition = dtSelect.Rows[0]["CallStatus"].ToString() == "" ? "WIP": dtSelect.Rows[0]["CallStatus"].ToString();
                                resObj.CallTime = dtSelect.Rows[0]["Start_Time"].ToString();
                                resObj.MobileNo = dtSelect.Rows[0]["Phone_No"].ToString();
                            }
                            else
                            {
                                // Ids absent from the master table come back with NAN in every
                                // field.
                                resObj.Authid = authIdRequest.Authids[i];
                                resObj.Disposition = "NAN";
                                resObj.CallTime = "NAN";
                                resObj.MobileNo = "NAN";
                            }
                            AuthIdResponseList.Add(resObj);
                        }
                    }
                    
                }
            }
        }
        catch (Exception ex)
        {
            errorResponse.Disposition = "Error :" + ex.Message;
        }
        finally
        {
            // The error entry is added only if no results were built, so an exception after
            // partial results is not reported.
            if(AuthIdResponseList.Count == 0 && errorResponse.Disposition != null) { AuthIdResponseList.Add(errorResponse); }
            for (int i=0; AuthIdResponseList.Count > i; i++)
            {
                // Single quotes are stripped from the disposition, not doubled.
                FunctionClassObj.ExecuteCommand("INSERT INTO JALRABEX_LOG(Log_Date,LEAP_AUTH_ID,Response,Response_For)"+
                                                                      "VALUES(GETDATE(),'"+ SqlQuote(AuthIdResponseList[i].Authid) +"','"+ AuthIdResponseList[i].Disposition.Replace("'", "") + "','Search')");
            }
            // An empty body or empty id list writes an empty JSON array.
            Response.Write(JsonConvert.SerializeObject(AuthIdResponseList));
        }
    }

}
