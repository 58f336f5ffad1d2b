/*
 * Answers each page load by running a stored procedure through FunctionClass.GetData and writing
 * its result, serialized as JSON, straight to the response.
 */
using System;
using System.Web.Script.Serialization;
using System.Data;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Web.Profile;
using Newtonsoft.Json;
public partial class JalraBex_getIMStatus : System.Web.UI.Page
{
    FunctionClass FunctionClassObj = new FunctionClass();
    /// <summary>
    /// Fixed value, appended to the EXEC text as the procedure's only argument.
    /// </summary>
    string PID = "1";

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.Write(JsonConvert.SerializeObject(FunctionClassObj.GetData("EXEC GETJALRABEXSTATUS " + PID)));
    }
}
