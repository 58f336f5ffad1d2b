/*
 * Test helpers: Browser is an HTTP client for the application on the local port that keeps cookies
 * and the last page, and Db runs parameterized SQL directly against the database. Browser turns
 * the last page's inputs and selects into a form dictionary, applies the caller's overrides and
 * posts it back as an ASP.NET postback; Click also names the control that raised it. Every request
 * records Page and Url, so Submit always posts the form from the most recent response. Test
 * parallelization is off for the assembly because tests share database rows and extensions.
 */
using System.Data;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

// A client of the running application (./run.sh test starts it) that posts forms as a browser does
public class Browser
{
    /// <summary>
    /// The cookie container keeps the session between requests, which sign-in and every later page
    /// depend on.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    public string Page = "";
    public string Url = "";

    string Read(HttpResponseMessage response)
    {
        // Records the URL of the request that produced the response and the body; .Result blocks
        // until each finishes.
        Url = response.RequestMessage.RequestUri.ToString();
        return Page = response.Content.ReadAsStringAsync().Result;
    }

    public string Get(string path) => Read(http.GetAsync(path).Result);

    public string Post(string path, string body, string contentType = "application/json") =>
        Read(http.PostAsync(path, new StringContent(body, System.Text.Encoding.UTF8, contentType)).Result);

    // Posts the current page's form with its values, changed by the given fields (null leaves one out)
    public string Submit(string path, params (string Name, string Value)[] fields)
    {
        var form = Form(Page);
        // Overrides replace existing fields or add new ones.
        foreach (var f in fields) form[f.Name] = f.Value;
        return Read(http.PostAsync(path, new FormUrlEncodedContent(form.Where(f => f.Value != null))).Result);
    }

    /// <summary>
    /// Adds __EVENTTARGET, naming the control that raised the postback as the page's own script
    /// would.
    /// </summary>
    public string Click(string path, string target, params (string, string)[] fields) =>
        Submit(path, fields.Append(("__EVENTTARGET", target)).ToArray());

    public string Login(string agent = "Asha", string extension = "1001")
    {
        Get("Login.aspx");
        return Submit("Login.aspx", ("txtAgentName", agent), ("txtExtensionNo", extension), ("ddlCampaign", "1"), ("btnLogin", "Login"));
    }

    public static Dictionary<string, string> Form(string page)
    {
        var form = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(page, "<input ([^>]*)>"))
        {
            var a = Attributes(m.Groups[1].Value);
            string type = a.GetValueOrDefault("type", "text");
            // Nameless inputs and button-like types are skipped, since a browser sends a button
            // only when it is pressed.
            if (!a.ContainsKey("name") || type is "submit" or "image" or "button") continue;
            // Unchecked boxes are left out entirely; checked ones send "on" when they have no
            // value.
            if (type is "checkbox" or "radio") { if (a.ContainsKey("checked")) form[a["name"]] = a.GetValueOrDefault("value", "on"); }
            else form[a["name"]] = a.GetValueOrDefault("value", "");
        }
        foreach (Match m in Regex.Matches(page, "(?s)<select ([^>]*)>(.*?)</select>"))
        {
            var a = Attributes(m.Groups[1].Value);
            // Only options written with selected before value, or value alone, are matched.
            var options = Regex.Matches(m.Groups[2].Value, "<option( selected=\"selected\")? value=\"([^\"]*)\">").ToList();
            // With nothing selected a drop-down sends its first option, but a list box (one with a
            // size attribute) sends nothing.
            var chosen = options.FirstOrDefault(o => o.Groups[1].Success) ?? (a.ContainsKey("size") ? null : options.FirstOrDefault());
            if (chosen != null) form[a["name"]] = WebUtility.HtmlDecode(chosen.Groups[2].Value);
        }
        return form;
    }

    static Dictionary<string, string> Attributes(string text) =>
        Regex.Matches(text, "([\\w-]+)(?:=\"([^\"]*)\")?").GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));

    public static string[] Alerts(string page) =>
        Regex.Matches(page, @"alert\('((?:[^'\\]|\\.)*)'\)").Select(m => Regex.Unescape(m.Groups[1].Value)).ToArray();

    public static string[] Opened(string page) =>
        Regex.Matches(page, @"window\.open\('([^']*)'").Select(m => m.Groups[1].Value).ToArray();
}

// SQL through the SQL Server stand-in, with the values as parameters @p0, @p1, ...
public static class Db
{
    const string ConnectionString = "Data Source=127.0.0.1,1433;User ID=tests;Password=tests;Encrypt=False";

    public static DataTable Rows(string sql, params object[] values)
    {
        using var connection = new SqlConnection(ConnectionString);
        using var command = new SqlCommand(sql, connection);
        // Null arguments become DBNull so they bind as SQL NULL.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        var table = new DataTable();
        new SqlDataAdapter(command).Fill(table);
        return table;
    }

    public static object Scalar(string sql, params object[] values)
    {
        var rows = Rows(sql, values);
        // Null when the query returns no row or no column.
        return rows.Rows.Count == 0 || rows.Columns.Count == 0 ? null : rows.Rows[0][0];
    }

    /// <summary>
    /// Statements that return no result set still run through Fill, which leaves the table empty.
    /// </summary>
    public static void Exec(string sql, params object[] values) => Rows(sql, values);

    /// <summary>
    /// The upper bound is exclusive, so a 9 plus nine digits gives a ten-digit number, for example
    /// 123456789 gives 9123456789; repeats are possible but unlikely.
    /// </summary>
    public static string NewPhone() => "9" + Random.Shared.NextInt64(100000000, 999999999);
}
