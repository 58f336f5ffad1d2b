/*
 * Handles a GET or POST call that adds a lead, made of a phone number plus process fields, to a
 * fixed process and campaign, and replies with a JSON status. Page_Load checks the query string in
 * order and stops at the first failure. When every check passes, it looks for the phone and
 * alternate number among existing master rows. It then builds one SQL batch that inserts or
 * updates the master row, maps it to the campaign and returns its Master_Id. IsMobileNo,
 * CheckSpecialCharacter, IsDate and SqlLiteral feed those checks and the SQL text, and the finally
 * block always writes the reply and a log row.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Newtonsoft.Json;

public partial class SQLServer : System.Web.UI.Page
{
    /// <summary>
    /// Helper behind every query and several checks; one instance per page request.
    /// </summary>
    FunctionClass FunctionClassObj = new FunctionClass();
    /// <summary>
    /// Filled by exactly one branch of Page_Load (a rejection, a success or the catch) and
    /// serialized in the finally block, so every exit path must set all four properties.
    /// </summary>
    clsResponse ObjResponse = new clsResponse();
    
    protected void Page_Load(object sender, EventArgs e)
    {
        String phoneNo, fileId, SAN_Filename;
        // Spliced unquoted into the campaign mapping insert; it stays the SQL keyword NULL unless
        // CallBackDateTime passes IsDate, and then becomes a quoted literal.
        string CallBack_Time = "NULL";
      
        // Pid and Group_Id are concatenated into table names and values, so Pid "2" targets
        // Process_2_Master, File_2_Master, Campaign_2_Mapping and Process_2_Log.
        string Pid = "2";
        string Group_Id = "1";

        // Starts true, and only the two "phone is another row's alternate number" cases set it
        // false, which is what stops the import.
        bool Should_Import_Duplicates = true;

        // When true, the Alternatenumber column is left out of both the insert and the update, so
        // an alternate number already held elsewhere is not written again.
        bool ISUPDATE = false;

        try
        {

            // Each else-if below is tried in order and the first failure sets the reply; later
            // fields are not examined. Email and Referred_Phone_No are optional and checked only
            // when present and non-empty.
            if (Request.QueryString["PhoneNo"] == null || Request.QueryString["PhoneNo"] == "")
            {
                ObjResponse.response = "PhoneNo Required";
                ObjResponse.response_code = "102";
                ObjResponse.rejectColumn = "PhoneNo";
                ObjResponse.Phone_No = "";
            }
              else if (IsMobileNo(Request.QueryString["PhoneNo"]) == false)
                {
                    ObjResponse.response = "Phone_No is invalid";
                    ObjResponse.response_code = "103";
                    ObjResponse.rejectColumn = "PhoneNo";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Name"] == null || Request.QueryString["Name"] == "")
                {
                    ObjResponse.response = "Name Required";
                    ObjResponse.response_code = "104";
                    ObjResponse.rejectColumn = "Name";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (CheckSpecialCharacter(Request.QueryString["Name"]) == false)
                {
                  
                    
                    ObjResponse.response = "Name contains special character";
                    ObjResponse.response_code = "105";
                    ObjResponse.rejectColumn = "Name";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Email"] != null && Request.QueryString["Email"] != "" && FunctionClassObj.isEmail(Request.QueryString["Email"]) == false)
                {
                    ObjResponse.response = "Vaild email required";
                    ObjResponse.response_code = "106";
                    ObjResponse.rejectColumn = "Email";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Priority"] == null || Request.QueryString["Priority"] == "")
                {
                    ObjResponse.response = "Priority Required";
                    ObjResponse.response_code = "110";
                    ObjResponse.rejectColumn = "Priority";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (FunctionClassObj.StringToInt(Request.QueryString["Priority"]) <= 0)
                {
                    // Any Priority that StringToInt turns into zero or less lands here, so "0" and
                    // negative numbers give code 111 along with any text StringToInt maps to zero.
                    ObjResponse.response = "Priority should be numeric";
                    ObjResponse.response_code = "111";
                    ObjResponse.rejectColumn = "Priority";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (FunctionClassObj.StringToInt(Request.QueryString["Priority"]) < 0 || FunctionClassObj.StringToInt(Request.QueryString["Priority"]) > 20)
                {
                    // Only values above 20 reach this branch, e.g. "25"; 1 to 20 pass on.
                    ObjResponse.response = "Priority should be 1 to 20";
                    ObjResponse.response_code = "112";
                    ObjResponse.rejectColumn = "Priority";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Referred_Phone_No"] != null && Request.QueryString["Referred_Phone_No"] != "" && FunctionClassObj.IsMobileNo(Request.QueryString["Referred_Phone_No"]) == false)
                {
                    // Uses FunctionClassObj.IsMobileNo, not this page's IsMobileNo that checks
                    // PhoneNo and Alternatenumber.
                    ObjResponse.response = "Referred_Phone_No is invalid";
                    ObjResponse.response_code = "113";
                    ObjResponse.rejectColumn = "Referred_Phone_No";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Region"] == null || Request.QueryString["Region"] == "")
                {
                    ObjResponse.response = "Region Required";
                    ObjResponse.response_code = "114";
                    ObjResponse.rejectColumn = "Region";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (CheckSpecialCharacter(Request.QueryString["Region"]) == false)
                {
                    ObjResponse.response = "Region contains special character";
                    ObjResponse.response_code = "115";
                    ObjResponse.rejectColumn = "Region";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (Request.QueryString["Groups"] == null || Request.QueryString["Groups"] == "")
                {
                    ObjResponse.response = "Groups Required";
                    ObjResponse.response_code = "116";
                    ObjResponse.rejectColumn = "Groups";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
                else if (CheckSpecialCharacter(Request.QueryString["Groups"]) == false)
                {
                    ObjResponse.response = "Groups contains special character";
                    ObjResponse.response_code = "117";
                    ObjResponse.rejectColumn = "Groups";
                    ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                }
               
              
                else
                {
                    // An alternate number that fails IsMobileNo is dropped rather than rejected; a
                    // missing one stays null here, and the checks below treat null like empty.
                    String Alternatenumber = "";
                    if (Request.QueryString["Alternatenumber"] != null && Request.QueryString["Alternatenumber"] != "" && IsMobileNo(Request.QueryString["Alternatenumber"]) == false)
                    {
                        Alternatenumber = "";
                    }
                    else
                    {
                        Alternatenumber = Request.QueryString["Alternatenumber"];
                    }
                    // PhoneNo already has a master row. The request is rejected only when PhoneNo
                    // is also a different row's Alternatenumber; otherwise it proceeds and the
                    // batch updates. An alternate number already stored on another row sets
                    // ISUPDATE.
                    if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Phone_No='" + SqlLiteral(Request.QueryString["PhoneNo"]) + "'") > 0)
                   
                    {
                        if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Alternatenumber='" + SqlLiteral(Request.QueryString["PhoneNo"]) + "' AND Phone_No !='" + SqlLiteral(Request.QueryString["PhoneNo"]) + "'") > 0)
                        {
                            ObjResponse.response = "phone no already exists in database against alternate no";
                            ObjResponse.response_code = "118";
                            ObjResponse.rejectColumn = "PhoneNo";
                            ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                            Should_Import_Duplicates = false;
                        }
                        else if(Alternatenumber != null && Alternatenumber != "")
                        {

                            if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Alternatenumber='" + SqlLiteral(Alternatenumber) + "'" + "AND Phone_No !='" + SqlLiteral(Request.QueryString["PhoneNo"]) + "'") > 0)
                            {
                                ISUPDATE = Should_Import_Duplicates = true;
                            }
                        }
                    }
                    else {
                        // PhoneNo is new as a primary number. It is rejected if any row already
                        // holds it as Alternatenumber. Otherwise the alternate number is looked up
                        // first as an Alternatenumber and then as some row's Phone_No, and either
                        // hit sets ISUPDATE so it is not written.
                        if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Alternatenumber='" + SqlLiteral(Request.QueryString["PhoneNo"]) + "'") > 0)
                        {
                            ObjResponse.response = "phone no already exists in database against alternate no";
                            ObjResponse.response_code = "118";
                            ObjResponse.rejectColumn = "PhoneNo";
                            ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                            Should_Import_Duplicates = false;
                        }
                        else
                        {

                            if (Alternatenumber != null && Alternatenumber != "")
                            {
                                if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Alternatenumber='" + SqlLiteral(Alternatenumber) + "'") > 0)
                                {
                                    ISUPDATE = Should_Import_Duplicates = true;
                                }
                                else
                                {
                                    if (Request.QueryString["Alternatenumber"] != null && Alternatenumber != "")
                                    {
                                        if (FunctionClassObj.ExecuteScalar("SELECT COUNT(Master_Id) FROM Process_" + Pid + "_Master WHERE Phone_No='" + SqlLiteral(Alternatenumber) + "'") > 0)
                                        {
                                            ISUPDATE = Should_Import_Duplicates = true;
                                        }
                                    }
                                }

                            }
                        }
                    }
                    // IsDate validates only the date part, but the whole value, time included,
                    // goes into the SQL literal.
                    if (IsDate(Request.QueryString["CallBackDateTime"] ?? ""))
                    {
                        CallBack_Time = "'" + SqlLiteral(Request.QueryString["CallBackDateTime"]) + "'";
                    }
                    // False only after a code 118 rejection; requests that fail the validation
                    // chain never reach this point.
                    if (Should_Import_Duplicates)
                    {

                        phoneNo = SqlLiteral(Request.QueryString["PhoneNo"]);
                        
                        SAN_Filename = "External Interface";
                        string name="External Interface";

                        Boolean insertORupdate = true;
                        string field = "Phone_No";
                        // field is always "Phone_No" and value the quote-escaped phone, so every
                        // match in the batch below is by phone number.
                        string value = phoneNo;

                        // Year, day and month, then the group id and ".ei", so all calls on the
                        // same day for this group share one File_Master row.
                        string strFileName = DateTime.Now.ToString("yyyyddMM") + Group_Id + ".ei";

                        // Upsert of that file row. An existing row is refreshed (Updated_On set,
                        // Mark_for_Deletion cleared) and its File_Id selected; otherwise a row is
                        // inserted and Scope_Identity returned. Either way fileId holds an id.
                        String Procedure_string = " IF((SELECT Count(File_Id) FROM File_" + Pid + "_Master WHERE File_Name = '" + strFileName + "') > 0) BEGIN    UPDATE File_" + Pid + "_Master SET Updated_On = GETDATE(),Mark_for_Deletion = 0 WHERE File_Name = '" + strFileName + "'   SELECT File_Id FROM File_" + Pid + "_Master WHERE File_Name = '" + strFileName + "'  END  ELSE    BEGIN     INSERT INTO File_" + Pid + "_Master(File_Name,Inserted_On,IsActive,Mark_For_Deletion) VALUES('" + strFileName + "',GETDATE(),1,0)    SELECT Scope_Identity()   END";
                        fileId = FunctionClassObj.ExecuteScalarString(Procedure_string);
                       
                        string strQueryString = Request.Url.Query;
                        // Substring(1) drops the leading "?"; the query is never empty here
                        // because PhoneNo was required from it. Query and form pairs are merged,
                        // so a field may come from either.
                        string[] URLArr = strQueryString.Substring(1).Split('&');
                        string strUrlFormValue = Request.Form.ToString();
                        // An empty form yields one empty string, which the pair.Length test later
                        // skips.
                        string[] Form_Arr = strUrlFormValue.Split('&');
                        
                        string[] parameters = new string[URLArr.Length + Form_Arr.Length];
                        URLArr.CopyTo(parameters, 0);
                        Form_Arr.CopyTo(parameters, URLArr.Length);

                        // Upper-cased column names defined for this process; a request parameter
                        // becomes a column only if its upper-cased name is in this list.
                        var Process_Fields = FunctionClassObj.GetData("SELECT Field_Name FROM Process_Master WHERE PID = " + Pid).AsEnumerable().Select(row => row["Field_Name"].ToString().ToUpper()).ToList();
                        int Is_Dncls = 0;
                        DataTable dtDNDTbl = FunctionClassObj.GetData("SELECT DND_Table_Name,DND_Phone_No_Field_Name FROM Company_Setup WHERE DND_Table_Name IS NOT NULL AND DND_Table_Name !='' AND DND_Phone_No_Field_Name IS NOT NULL AND DND_Phone_No_Field_Name != ''");

                        // The DNC flag needs a DND table configured in Company_Setup (only the
                        // first row is used) and Check_DNC = 1 on the process. The number is
                        // flagged when that table holds it with Opstype 'A'.
                        if (dtDNDTbl.Rows.Count > 0 && FunctionClassObj.ExecuteScalar("SELECT 1 FROM Process WHERE Check_DNC = 1 AND pid = " + Pid) == 1)
                        {
                            if (FunctionClassObj.ExecuteScalar("SELECT 1 FROM " + dtDNDTbl.Rows[0]["DND_Table_Name"].ToString() + " WHERE Opstype = 'A' AND " + dtDNDTbl.Rows[0]["DND_Phone_No_Field_Name"].ToString() + " = '" + phoneNo + "'") == 1)
                            {
                                Is_Dncls = 1;
                            }

                        }

                        // A row is inserted when no row has this phone, or whenever the process
                        // has Duplicate_No_In_Process = 1. Fixed columns come first; matching
                        // request fields are appended to both the column list and the values list
                        // below.
                        string masterInsertStatement = "DECLARE @Master_Id Int; IF NOT EXISTS(SELECT " + field + " FROM Process_" + Pid + "_Master WHERE " + field + "= '" + value + "') " + (field == "Phone_No" ? " OR (SELECT Duplicate_No_In_Process FROM Process WHERE Pid = " + Pid + ") = 1" : "") + " BEGIN INSERT INTO Process_" + Pid + "_Master (Lead_source,SAN_InsertDate,SAN_FileName,Phone_No,SAN_DNC";
                        String insertValues = ") VALUES('API',GETDATE(),'" + SAN_Filename + "','" + phoneNo + "'," + Is_Dncls;

                        foreach (string parameter in parameters)
                        {

                            // The pair is split on '=' before decoding, so an encoded '=' inside a
                            // value stays in pair[1]. A pair with no '=' has length 1 and is
                            // skipped.
                            String[] pair = Array.ConvertAll(parameter.Split('='), Server.UrlDecode);

                            // Control and login parameters are excluded by name even when a
                            // process column shares the name. The update loop repeats this filter,
                            // so both branches touch the same columns.
                            if (pair.Length > 1 && pair[0].ToUpper() != "CALLBACKDATETIME" && pair[0].ToUpper() != "SRNO" && pair[0].ToUpper() != "MODULE" && pair[0].ToUpper() != "ACTION" && pair[0].ToUpper() != "USERNAME" && pair[0].ToUpper() != "PASSWORD" && pair[0].ToUpper() != "PHONENO" && pair[0].ToUpper() != "CAMPAIGN" && pair[0].ToUpper() != "PROCESS" && pair[0].ToUpper() != "SETCALLBACK" && pair[0].ToUpper() != "SENDAUTOSMS" && pair[0].ToUpper() != "SMSTEMPLATEID" && pair[0].ToUpper() != "ISFILEWISE" && pair[0].ToUpper() != "UPDATEMASTER" && pair[0].ToUpper() != "SANFILENAME" && pair[0].ToUpper() != "CALLAGAINTYPE" && pair[0].ToUpper() != "AGENTNAME" && Process_Fields.Contains(pair[0].ToUpper()))
                            {
                                if (pair[0].Replace(";", "").Replace("'", "").ToLower() == "alternatenumber")
                                {
                                    if (ISUPDATE == false){
                                        // Column names lose ';' and quotes and have ']' doubled
                                        // before bracketing; values lose ';' and quotes.
                                        masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "]";
                                        insertValues += ",'" + SqlLiteral(Alternatenumber) + "'";
                                    }
                                    
                                }
                                else if (pair[0].Replace(";", "").Replace("'", "").ToLower() == "email")
                                {
                                    masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "]";
                                    // The validity test always reads the query-string Email, even
                                    // when this pair came from the form, and an empty string is
                                    // written when that test fails.
                                    if (FunctionClassObj.isEmail(Request.QueryString["Email"]))
                                    {
                                        insertValues += ",'" + pair[1].Replace(";", "").Replace("'", "") + "'";
                                    }
                                    else
                                    {
                                        insertValues += ",''";
                                    }
                                }
                                else
                                {
                                    masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "]";
                                    insertValues += ",'" + pair[1].Replace(";", "").Replace("'", "") + "'";
                                }
                            }
                        }

                            // Closes the insert branch; SCOPE_IDENTITY supplies the new Master_Id.
                            masterInsertStatement = masterInsertStatement + insertValues + "); SELECT @Master_Id = SCOPE_IDENTITY(); END ";
                            // insertORupdate is always true, so the ELSE update branch is always
                            // appended.
                            if (insertORupdate)
                            {
                                masterInsertStatement += " ELSE ";
                                // The update touches every row with this phone and sets the same
                                // request fields as the insert.
                                masterInsertStatement += " BEGIN UPDATE Process_" + Pid + "_Master SET SAN_FileName = '" + SAN_Filename + "',SAN_InsertDate = GETDATE(),SAN_DNC = " + Is_Dncls + ",Phone_No='"+ phoneNo +"'";

                                foreach (string parameter in parameters)
                                {
                                    String[] pair = Array.ConvertAll(parameter.Split('='), Server.UrlDecode);

                                    if (pair.Length > 1 && pair[0].ToUpper() != "CALLBACKDATETIME" && pair[0].ToUpper() != "SRNO" && pair[0].ToUpper() != "MODULE" && pair[0].ToUpper() != "ACTION" && pair[0].ToUpper() != "USERNAME" && pair[0].ToUpper() != "PASSWORD" && pair[0].ToUpper() != "PHONENO" && pair[0].ToUpper() != "CAMPAIGN" && pair[0].ToUpper() != "PROCESS" && pair[0].ToUpper() != "SETCALLBACK" && pair[0].ToUpper() != "SENDAUTOSMS" && pair[0].ToUpper() != "SMSTEMPLATEID" && pair[0].ToUpper() != "ISFILEWISE" && pair[0].ToUpper() != "UPDATEMASTER" && pair[0].ToUpper() != "SANFILENAME" && pair[0].ToUpper() != "CALLAGAINTYPE" && pair[0].ToUpper() != "AGENTNAME" && Process_Fields.Contains(pair[0].ToUpper()))
                                    {
                                        if (pair[0].Replace(";", "").Replace("'", "").ToLower() == "alternatenumber")
                                        {
                                            if (ISUPDATE == false)
                                            {
                                                masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "] = '" + SqlLiteral(Alternatenumber) + "'";
                                            }
                                        }
                                        else if (pair[0].Replace(";", "").Replace("'", "").ToLower() == "email")
                                        {
                                            if (FunctionClassObj.isEmail(Request.QueryString["Email"]))
                                            {
                                                masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "] = '" + pair[1].Replace(";", "").Replace("'", "") + "'";
                                            }
                                            else
                                            {
                                                masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "] = ''";
                                            }
                                        }
                                        else
                                        {
                                            masterInsertStatement += ",[" + pair[0].Replace(";", "").Replace("'", "").Replace("]", "]]") + "] = '" + pair[1].Replace(";", "").Replace("'", "") + "'";
                                        }
                                    }
                                }
                                masterInsertStatement += " WHERE " + field + " = '" + value + "';";
                                // When several rows share the phone, @Master_Id ends up as one of
                                // them, whichever the SELECT assigns last.
                                masterInsertStatement += " SELECT @Master_Id = Master_Id FROM Process_" + Pid + "_Master WHERE " + field + " = '" + value + "'; END";
                            }
                         
                            // The master row is mapped to campaign Group_Id only if it is not
                            // already mapped. SetCallBack = 1 sets the callback phone,
                            // CallBack_Time and type "External Interface". When AgentName is
                            // present it is stored as Agent_Id and Map_To_Agent is 1.
                            masterInsertStatement +=
                                " IF NOT EXISTS(SELECT Customer_Id FROM Campaign_" + Pid + "_Mapping WHERE Customer_Id = @Master_Id AND Campaign_Id = " + Group_Id + ")" +
                                "  INSERT INTO Campaign_" + Pid + "_Mapping (Campaign_Id,Customer_Id,Dialed,No_Of_Attempts,Do_Not_Call,Stop_Calling,File_Id,Call_Again_PhoneNo,Call_Again_Time,Call_Again_Type,Agent_Id,Map_To_Agent)" +
                                "  Values(" + Group_Id + ",@Master_Id,0,0,0,0," + FunctionClassObj.StringToInt(fileId) +
                                (FunctionClassObj.StringToInt(Request.QueryString["SetCallBack"]) != 1 ? ",NULL,NULL,NULL" : ",'" + phoneNo + "'," + CallBack_Time + ",'" + name + "'") +
                                (Request.QueryString["AgentName"] != null ? ",'" + Request.QueryString["AgentName"].Replace("'", "''") + "',1" : ",NULL,0") +
                                ")";

                            // Counted before the batch runs, so it records whether the phone
                            // existed before this call: 201 if so, 200 for a new number.
                            int existingRecords = FunctionClassObj.ExecuteScalar("SELECT COUNT(*) FROM Process_" + Pid + "_Master WHERE " + field + "= '" + value + "'");
                            // The trailing SELECT makes the batch's scalar result the inserted or
                            // updated Master_Id.
                            Int32 iInserted_Master_Id = FunctionClassObj.ExecuteScalar(masterInsertStatement + " SELECT @Master_Id");

                            // A lead found with status Close is reopened and rescheduled for a
                            // callback 15 minutes later, with Dialed reset.
                            if (FunctionClassObj.ExecuteScalar("select 1 from process_" + Pid + "_master WHERE master_id='" + iInserted_Master_Id + "' and Lead_Status='Close'") > 0)
                            {
                            FunctionClassObj.ExecuteCommand("UPDATE  process_" + Pid + "_master SET Lead_Status='Reopen' WHERE Master_id=" + iInserted_Master_Id);
                             FunctionClassObj.ExecuteCommand("UPDATE Campaign_" + Pid +  "_Mapping SET Call_again_time=DATEADD(MINUTE,15,GETDATE()),Dialed=0,Call_Again_Type='Reopen Callback' WHERE Customer_Id=" + iInserted_Master_Id);
                             }
                            // Priority 20 closes the lead at once: it writes a log row with
                            // CallStatus 'Close' and marks the mapping dialed. This runs after the
                            // reopen step, so a reopened lead with priority 20 ends closed.
                            if (FunctionClassObj.StringToInt(Request.QueryString["Priority"]) == 20)

                            {
                                String SRNO;                                
                                // SrNo is placed unquoted in the log insert, so it must come back
                                // as a number.
                                SRNO= FunctionClassObj.ExecuteScalarString("SELECT SrNo FROM Campaign_" + Pid + "_Mapping WHERE Customer_Id=" + iInserted_Master_Id);
                                FunctionClassObj.ExecuteCommand("INSERT INTO PROCESS_" + Pid + "_LOG (Master_Id,SrNo,Phone_No,Start_Time,End_Time,CallStatus,SAN_Sub_Disposition) VALUES(" + iInserted_Master_Id + "," + SRNO + ",'"+ phoneNo +"',GETDATE(),GETDATE(),'Close','Closed on Request Rendaro')");
                                FunctionClassObj.ExecuteCommand("UPDATE Campaign_" + Pid + "_Mapping SET Dialed=1,Disposition='Close' WHERE Customer_Id=" + iInserted_Master_Id);
                            }
                            if (existingRecords > 0)
                            {
                                ObjResponse.response_code = "201";
                            }
                            else
                            {
                                ObjResponse.response_code = "200";
                            }
                            ObjResponse.response = "Success";
                            ObjResponse.rejectColumn = "";
                            ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
                    }
                }

        }
        catch (Exception ex)
        {
            // Code 101 carries the exception text in the response.
            ObjResponse.response = "Failed"+ ex.Message; 
            ObjResponse.response_code = "101";
            ObjResponse.rejectColumn = "";
            ObjResponse.Phone_No = Request.QueryString["PhoneNo"];
        }
        finally
        {
            // Runs on every path, including validation failures and exceptions.
            Response.Write(JsonConvert.SerializeObject(ObjResponse));

            // Logs the decoded query string and the JSON reply with single quotes removed; the
            // phone has its quotes doubled.
            FunctionClassObj.ExecuteCommand("INSERT INTO Rendaro_Api_Log(Phone_No,Request,response,rejectedColumn)VALUES('" + (Request.QueryString["PhoneNo"] ?? "").Replace("'", "''") + "','" + Server.UrlDecode(Request.Url.Query).Replace("'", "") + "','" + JsonConvert.SerializeObject(ObjResponse).Replace("'", "") + "','" + ObjResponse.rejectColumn + "')");
        }
    }


    /// <summary>
    /// Accepts month/day/year text, optionally followed by a space and more text. "MM/DD/YYYY
    /// hh:mm" is cut at the first space, split into three parts and checked by constructing a
    /// DateTime. A day that does not exist, such as a 30th of February, makes the constructor
    /// throw, and the method returns false.
    /// </summary>
    public bool IsDate(string sDate)
    {
        if (sDate.Trim() == "")
            return false;

        // A space at position 0 is not a cut point, because the test needs an index above zero.
        if (sDate.IndexOf(' ') > 0)
            sDate = sDate.Substring(0, sDate.IndexOf(' '));

        string[] DateParts = sDate.Split('/');
        if (DateParts.GetLength(0) != 3)
            return false;

        bool IsValid = true;
        try
        {
            // The parts are read as month, day, year; any value the DateTime constructor rejects
            // lands in the catch.
            new DateTime(FunctionClassObj.StringToInt(DateParts[2]), FunctionClassObj.StringToInt(DateParts[0]), FunctionClassObj.StringToInt(DateParts[1]));
        }
        catch
        {
            IsValid = false;
        }
        return IsValid;
    }
    /// <summary>
    /// Shape of the JSON reply; property names are serialized exactly as written.
    /// </summary>
    public class clsResponse
    {
        public string response { get; set; }
        public string response_code { get; set; }
        public string rejectColumn { get; set; }
        public string Phone_No { get; set; }

 
    }

    /// <summary>
    /// The test runs on the text of the decimal from StringToDecimal, so when that parses the
    /// number, leading zeros vanish before the length check. The result must be exactly 10
    /// characters starting with 5, 6, 7, 8 or 9. "9876543210" passes, while "0987654321" becomes 9
    /// digits and fails.
    /// </summary>
    public bool IsMobileNo(string Value)
    {
        string CheckTxt = FunctionClassObj.StringToDecimal(Value.Trim()).ToString();
        if (!string.IsNullOrEmpty(CheckTxt))
        {
            // Length Check
            if (CheckTxt.Length > 10 || CheckTxt.Length < 10)
            {
                return false;
            }
            else
            {
                if (CheckTxt.Substring(0, 1) == "9" || CheckTxt.Substring(0, 1) == "8" || CheckTxt.Substring(0, 1) == "7" || CheckTxt.Substring(0, 1) == "5" || CheckTxt.Substring(0, 1) == "6")
                {

                    return true;
                    
                }
                else
                {
                    return false;
                   
                }
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Letters, digits and spaces only; an empty string also matches, which is why callers test
    /// emptiness first.
    /// </summary>
    public bool CheckSpecialCharacter(string str)
    {
        System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z0-9 ]*$");
        return r.IsMatch(str);
    }

    /// <summary>
    /// Doubles single quotes for embedding in a quoted SQL literal; null passes through as null.
    /// </summary>
    private static string SqlLiteral(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }
}
