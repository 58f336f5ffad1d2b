// Stand-in for the outside voucher web service that garrivia.aspx calls: an HttpListener on
// 127.0.0.1:8091/api/voucher/ taking form-encoded POSTs with Userid and Password headers.
// Vouchers are read from vouchers.json beside the program and kept in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

var vouchers = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vouchers.json")))!.AsArray();
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8091/api/voucher/");
listener.Start();
Console.WriteLine("Voucher service stand-in listening on http://127.0.0.1:8091/api/voucher/");

while (true)
{
    var context = listener.GetContext();
    var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
    string method = context.Request.Url!.Segments.Last().ToLowerInvariant();
    object answer;
    lock (vouchers)
    {
        if (string.IsNullOrEmpty(context.Request.Headers["Userid"]) || string.IsNullOrEmpty(context.Request.Headers["Password"]))
        {
            context.Response.StatusCode = 401;
            answer = Failed("Userid and Password required");
        }
        else if (method == "postvoucherdtlsearch")
            answer = Search(form);
        else
            answer = Change(method, form);
    }
    byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

object Failed(string message) => new { ResultType = "FAILED", Message = message };

string Field(JsonNode voucher, string name) => voucher[name]?.ToString() ?? "";

// Every field given must match
object Search(System.Collections.Specialized.NameValueCollection form)
{
    var fields = new Dictionary<string, string> { ["MobileNumber"] = "MOBILE", ["Email"] = "EMAILID", ["CampaignCode"] = "CAMPAIGNCODE", ["ExternalOrderID"] = "EXTERNALORDERID", ["VoucherNumber"] = "VOUCHERNO" };
    var given = fields.Where(f => !string.IsNullOrEmpty(form[f.Key])).ToList();
    if (given.Count == 0)
        return Failed("At least one search parameter is required");
    var found = vouchers.Where(v => given.All(f => string.Equals(Field(v!, f.Value), form[f.Key], StringComparison.OrdinalIgnoreCase))).ToList();
    if (found.Count == 0)
        return Failed("No voucher found");
    return new { ResultType = "Success", Message = found.Count + " voucher(s) found", response_data = new { VoucherDetail = found } };
}

object Change(string method, System.Collections.Specialized.NameValueCollection form)
{
    var voucher = vouchers.FirstOrDefault(v => Field(v!, "VOUCHERGUID") == form["VOUCHERGUID"]);
    if (voucher == null)
        return Failed("Invalid VOUCHERGUID");
    if (Field(voucher, "STATUS") == "Invalid")
        return Failed("Voucher " + Field(voucher, "VOUCHERNO") + " is invalid");
    if (string.IsNullOrEmpty(form["Remarks"]))
        return Failed("Remarks required");
    string now = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
    switch (method)
    {
        case "postextendexpiryvoucher":
            if (string.IsNullOrEmpty(form["ExpiryDate"]))
                return Failed("ExpiryDate required");
            voucher["DATE"] = form["ExpiryDate"];
            return new { ResultType = "Success", Message = "Voucher " + Field(voucher, "VOUCHERNO") + " extended to " + form["ExpiryDate"] };
        case "postinvalidvoucher":
            voucher["STATUS"] = "Invalid";
            return new { ResultType = "Success", Message = "Voucher " + Field(voucher, "VOUCHERNO") + " invalidated" };
        case "postresendvoucher":
            string flag = (form["Compflag"] ?? "").ToUpperInvariant();
            if (flag != "SMS" && flag != "EMAIL" && flag != "BOTH")
                return Failed("Compflag must be SMS, EMAIL or BOTH");
            if (flag != "EMAIL") { voucher["SMSSTATUS"] = "Resent"; voucher["SMSDELIVERYDATE"] = now; }
            if (flag != "SMS") { voucher["EMAILSTATUS"] = "Resent"; voucher["EMAILDELIVERYDATE"] = now; }
            return new { ResultType = "Success", Message = "Voucher " + Field(voucher, "VOUCHERNO") + " resent by " + flag };
        default:
            return Failed("Unknown method " + method);
    }
}
