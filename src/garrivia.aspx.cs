/*
 * Serves a voucher support page: it looks up vouchers on a remote voucher service, binds them to
 * GridView1, and lets an operator extend, invalidate or resend a voucher from its grid row. On the
 * first load it searches by the PhoneNo query value, and later searches are built from the five
 * search boxes by btnSearch_Click. Each row button reads its row index from ToolTip and the
 * voucher key from CommandArgument, checks that row's inputs, and passes them to ExecuteUrl, which
 * posts a form body to URL plus the method name. SearchCoupons and ExecuteUrl both write the
 * shared responseText field, and results and errors reach the user through Displaymsg as a browser
 * alert.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public partial class GarriVia : System.Web.UI.Page
{
    /// <summary>
    /// Base address of the voucher service. Each call appends an endpoint name directly, so the
    /// configured value needs its trailing slash. The built-in address is used only when the
    /// VoucherServiceURL setting is absent.
    /// </summary>
    string URL = System.Configuration.ConfigurationManager.AppSettings["VoucherServiceURL"] ?? "http://crmwebservices.example/api/voucher/";
    /// <summary>
    /// Holds the last service reply or error text. It starts empty for each page instance, and the
    /// finally blocks read it even when no request was made.
    /// </summary>
    string responseText = "";
    FunctionClass FunctionClassObj = new FunctionClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        // Only the initial request searches, so postbacks from the row buttons do not rerun the
        // search before their handlers read the grid rows.
        if(!IsPostBack)
        {
            // Unlike btnSearch_Click, this body has no VoucherNumber key. An absent PhoneNo gives
            // an empty MobileNumber value.
            SearchCoupons("MobileNumber="+HttpUtility.UrlEncode(Request.QueryString["PhoneNo"])+"&Email=&CampaignCode=&ExternalOrderID=");
        }
    }
    protected void btnPostExtendExpiryVoucher_Click(object sender, EventArgs e)
    {
        Button btn = (Button)sender;
        // The row index comes from the button's ToolTip, and Convert.ToInt32 turns it back into
        // the row to read. A non-numeric or out-of-range value throws here.
        TextBox txtRemarks = (TextBox)GridView1.Rows[Convert.ToInt32(btn.ToolTip)].FindControl("Remarks");
        TextBox txtExpireDate = (TextBox)GridView1.Rows[Convert.ToInt32(btn.ToolTip)].FindControl("ExpireDate");
        // CommandArgument carries the voucher key, which is sent to the service as VOUCHERGUID.
        string VoucherNo = btn.CommandArgument;
        // Checks run in order and stop at the first empty box, which gets focus so the alert and
        // the cursor point to the same field.
        if (txtRemarks.Text == "")
        {
            Displaymsg("Remarks required !!");
            txtRemarks.Focus();
            return;
        }
        if (txtExpireDate.Text == "")
        {
            Displaymsg("Expire Date required !!");
            txtExpireDate.Focus();
            return;
        }
        
        // This endpoint does not use compFlag, so an empty string is passed. The date text is sent
        // as typed, with no format check here.
        string message = ExecuteUrl("PostExtendExpiryVoucher", txtRemarks.Text, "", txtExpireDate.Text, VoucherNo);
        Displaymsg(message);
    }
    protected void btnPostInvalidVoucher_Click(object sender, EventArgs e)
    {
        Button btn = (Button)sender;
        TextBox txtRemarks = (TextBox)GridView1.Rows[Convert.ToInt32(btn.ToolTip)].FindControl("Remarks");
        string VoucherNo = btn.CommandArgument;
        if (txtRemarks.Text == "")
        {
            Displaymsg("Remarks required !!");
            txtRemarks.Focus();
            return;
        }
        
        // Only the remarks and the voucher key are sent for invalidation.
        string message = ExecuteUrl("PostInvalidVoucher", txtRemarks.Text, "", "", VoucherNo);
        Displaymsg(message);
    }

    protected void btnPostResendVoucher_Click(object sender, EventArgs e)
    {
        Button btn = (Button)sender;
        TextBox txtRemarks = (TextBox)GridView1.Rows[Convert.ToInt32(btn.ToolTip)].FindControl("Remarks");
        DropDownList ddlCompFlag = (DropDownList)GridView1.Rows[Convert.ToInt32(btn.ToolTip)].FindControl("Compflag");
        string VoucherNo = btn.CommandArgument;
        if (txtRemarks.Text == "")
        {
            Displaymsg("Remarks required !!");
            txtRemarks.Focus();
            return;
        }
        // SelectedIndex is 0 for the first list item and -1 when none is chosen. Both count as
        // missing, so the first item acts as a prompt rather than a value.
        if (ddlCompFlag.SelectedIndex <= 0)
        {
            Displaymsg("Comp flag required !!");
            ddlCompFlag.Focus();
            return;
        }
        
        // The selected value, not its text, is posted as Compflag.
        string message = ExecuteUrl("PostResendVoucher", txtRemarks.Text, ddlCompFlag.SelectedValue, "", VoucherNo);
        Displaymsg(message);
    }

    /// <summary>
    /// Shape of one voucher in the search reply. Json.NET matches these property names to the JSON
    /// keys, so renaming a property stops that field from being filled.
    /// </summary>
    public class VoucherDetail
    {
        public string VOUCHERNAME { get; set; }
        public string VOUCHERNO { get; set; }
        public double FACEVALUE { get; set; }
        public string STATUS { get; set; }
        public string DATE { get; set; }
        public string NAME { get; set; }
        public string EMAILID { get; set; }
        public string EMAILSTATUS { get; set; }
        public string EMAILDELIVERYDATE { get; set; }
        public string MOBILE { get; set; }
        public string SMSSTATUS { get; set; }
        public string SMSDELIVERYDATE { get; set; }
        public string EXTERNALORDERID { get; set; }
        public string PROGRAMNAME { get; set; }
        public string VOUCHERGUID { get; set; }
    }

    public class ResponseData
    {
        public List<VoucherDetail> VoucherDetail { get; set; }
    }

    /// <summary>
    /// Top level of the search reply. SearchCoupons reads response_data.VoucherDetail directly once
    /// the reply text contains Success.
    /// </summary>
    public class RootObject
    {
        public string ResultType { get; set; }
        public string Message { get; set; }
        public ResponseData response_data { get; set; }
    }

    /// <summary>
    /// Reply shape of the action endpoints. Its Message is the text the user sees.
    /// </summary>
    public class clsmethodResponse
    {
        public string ResultType { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Posts one voucher action and returns the text to show: the service Message when the reply is
    /// a status reply, otherwise the raw body or exception text. The method argument picks both the
    /// endpoint and the fields that go into the form body.
    /// </summary>
    public string ExecuteUrl(string method, string Remarks, string compFlag, string ExpireDate, string VoucherNo)
    {
        try
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(URL + method);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";
            // Both headers go with the requests from ExecuteUrl and SearchCoupons alike.
            httpRequest.Headers["Userid"] = "YOUR_USER_ID";
            httpRequest.Headers["Password"] = "YOUR_PASSWORD";
            var data = "";
            using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
            {
                // Any method name other than the first two falls through to the resend body, which
                // includes Compflag.
                if(method== "PostExtendExpiryVoucher")
                {
                    // Each value is url-encoded so that an & or = in the remarks cannot split the
                    // form. For example, remarks "a&b" are sent as "a%26b".
                    data = "VOUCHERGUID=" + HttpUtility.UrlEncode(VoucherNo) + "&Remarks=" + HttpUtility.UrlEncode(Remarks) + "&ExpiryDate=" + HttpUtility.UrlEncode(ExpireDate);
                }
                else if (method == "PostInvalidVoucher")
                {
                    data = "VOUCHERGUID=" + HttpUtility.UrlEncode(VoucherNo) + "&Remarks=" + HttpUtility.UrlEncode(Remarks);
                }
                else
                {
                    data = "VOUCHERGUID=" + HttpUtility.UrlEncode(VoucherNo) + "&Remarks=" + HttpUtility.UrlEncode(Remarks) + "&Compflag=" + HttpUtility.UrlEncode(compFlag);
                }
               
                streamWriter.Write(data);
                streamWriter.Flush();
                streamWriter.Close();
            }
            {
                // GetResponse throws WebException for error status codes, so non-success replies
                // are read in the catch below.
                var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseText = streamReader.ReadToEnd();

                }
            }
        }
        catch (System.Net.WebException e)
        {
            // A WebException with no response (DNS failure, timeout) gives its own message.
            if (e.Response != null)
            {
                // An error reply's body is kept as the result, so a service message containing
                // FAILED still reaches the parse in finally.
                using (HttpWebResponse resp = (HttpWebResponse)e.Response)
                {
                    using (var streamReader = new StreamReader(resp.GetResponseStream()))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                }
            }
            else
            {
                responseText = e.Message;
            }
        }
        catch (Exception ex)
        {
            // Any other failure, such as a malformed URL, becomes the message shown.
            responseText = ex.Message;
        }
        finally
        {
            // finally runs after either catch, so every path passes through this check. A body
            // containing Success or FAILED anywhere is read as a status reply and replaced by its
            // Message, and other text, such as an HTML error page, is returned unchanged.
            if (responseText.Contains("Success") || responseText.Contains("FAILED"))
            {
                var methodResponse = JsonConvert.DeserializeObject<clsmethodResponse>(responseText);
                responseText = methodResponse.Message;
            }
        }
        return responseText;
    }
    /// <summary>
    /// Posts an already url-encoded form string to the search endpoint and binds the returned
    /// vouchers to GridView1. A null searchStr skips the call, leaving responseText empty, so an empty
    /// alert is shown.
    /// </summary>
    public void SearchCoupons(string searchStr)
    {
        try
        {
            if (searchStr != null)
            {
                // The search endpoint name is fixed, and searchStr must already be a url-encoded
                // form body.
                var httpRequest = (HttpWebRequest)WebRequest.Create(URL +"postvoucherdtlsearch");
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/x-www-form-urlencoded";
                httpRequest.Headers["Userid"] = "YOUR_USER_ID";
                httpRequest.Headers["Password"] = "YOUR_PASSWORD";
                using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                {
                    streamWriter.Write(searchStr);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                {
                    var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        responseText = streamReader.ReadToEnd();

                    }
                }
            }
        }
        catch (System.Net.WebException e)
        {
            if (e.Response != null)
            {
                using (HttpWebResponse resp = (HttpWebResponse)e.Response)
                {
                    using (var streamReader = new StreamReader(resp.GetResponseStream()))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                }
            }
            else
            {
                responseText = e.Message;
            }
        }
        catch (Exception ex)
        {
            responseText = ex.Message;
        }
        finally
        {
            // A reply counts as a result only if it contains Success, and then its voucher list
            // becomes the grid source. Anything else, including error bodies and exception text,
            // is shown as an alert, and the grid is not rebound.
            if (responseText.Contains("Success"))
            {
                RootObject searchResult = JsonConvert.DeserializeObject<RootObject>(responseText);
                GridView1.DataSource = searchResult.response_data.VoucherDetail;
                GridView1.DataBind();
            }
            else
            {
                Displaymsg(responseText);
            }
        }
    }
    protected void btnSearch_Click(object sender, EventArgs e)
    {
        // Template with one marker per field. Each marker is replaced below with the encoded box
        // text or with nothing, so every key is sent. For example, only mobile 9876543210 gives
        // MobileNumber=9876543210&Email=&CampaignCode=&ExternalOrderID=&VoucherNumber=.
        string searchstr = "MobileNumber=" + "@1@" + "&Email=" + "@2@" + "&CampaignCode=" + "@3@" + "&ExternalOrderID=" + "@4@" + "&VoucherNumber=" + "@5@";
        // A search needs at least one filled box. Text is compared as typed, so a box holding only
        // spaces counts as filled.
        if (MobileNo.Text == "" && Email.Text == "" && CampaignCode.Text == "" && ExternalOrderID.Text == "" && VoucherNumber.Text == "")
        {
            Displaymsg("Please provide at least one parameter to search");
            MobileNo.Focus();
            return;
        }
        if (MobileNo.Text != "")
        {
            // Length is checked first, so an 11-digit number is rejected here before
            // FunctionClass.IsMobileNo runs. Both checks show the same alert.
            if (MobileNo.Text.Length != 10)
            {
                Displaymsg("Please provide valid Mobile No !!");
                return;
            }
        }
        if (MobileNo.Text != "")
        {
            if (!FunctionClassObj.IsMobileNo(MobileNo.Text))
            {
                Displaymsg("Please provide valid Mobile No !!");
                return;
            }
        }
        if (Email.Text != "")
        {
            if (!FunctionClassObj.isEmail(Email.Text))
            {
                Displaymsg("Please provide valid Email !!");
                return;
            }
        }
        if(VoucherNumber.Text != "")
        {
            // Bounds are inclusive: 8 and 22 characters pass, while 7 and 23 are rejected.
            if(VoucherNumber.Text.Length < 8 || VoucherNumber.Text.Length > 22)
            {
                Displaymsg("Voucher no should be 8 to 22 character !!");
                return;
            }
        }
        if (MobileNo.Text != "")
        {
            // Encoding happens here because SearchCoupons posts its argument unchanged. UrlEncode
            // turns @ into %40, so text typed into one box cannot form a marker that a later
            // Replace would fill.
            searchstr = searchstr.Replace("@1@", HttpUtility.UrlEncode(MobileNo.Text));
        }
        else
        {
            searchstr = searchstr.Replace("@1@", "");
        }
        
        if (Email.Text != "")
        {
            searchstr = searchstr.Replace("@2@", HttpUtility.UrlEncode(Email.Text));
        }
        else
        {
            searchstr = searchstr.Replace("@2@", "");
        }
        // CampaignCode and ExternalOrderID get no format checks, only encoding.
        if (CampaignCode.Text != "")
        {
            searchstr = searchstr.Replace("@3@", HttpUtility.UrlEncode(CampaignCode.Text));
        }
        else
        {
            searchstr = searchstr.Replace("@3@", "");
        }
        if (ExternalOrderID.Text != "")
        {
            searchstr = searchstr.Replace("@4@", HttpUtility.UrlEncode(ExternalOrderID.Text));
        }
        else
        {
            searchstr = searchstr.Replace("@4@", "");
        }
        if (VoucherNumber.Text != "")
        {
            searchstr = searchstr.Replace("@5@", HttpUtility.UrlEncode(VoucherNumber.Text));
        }
        else
        {
            searchstr = searchstr.Replace("@5@", "");
        }
        SearchCoupons(searchstr);
    }

    protected void Displaymsg(string msg)
    {
        // JavaScriptStringEncode escapes quotes and line breaks so the message cannot end the
        // alert string early. Because the key "alert" is fixed, only the first block registered in
        // a request is kept, and a second call in the same postback adds no further alert.
        ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');", true);
    }
}
