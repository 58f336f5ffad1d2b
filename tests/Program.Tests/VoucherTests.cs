/*
 * xUnit tests that drive garrivia.aspx through a Browser, checking voucher search by query string
 * and by postback, the validation alerts shown before a search runs, and the per-row extend,
 * resend and invalidate actions. Each test loads the page with Get before it calls Submit, and
 * then reads results back from the returned HTML or from Browser.Alerts.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests;

// garrivia.aspx against the voucher service stand-in
public class VoucherTests
{
    /// <summary>
    /// xUnit builds a new class instance for each Fact, so every test starts with its own browser.
    /// </summary>
    readonly Browser browser = new();

    /// <summary>
    /// Keeps only rows whose first cell is GV plus digits, skips the second cell, and joins number,
    /// status and date, e.g. "GV200000003 Active 30/06/2027".
    /// </summary>
    static string[] Vouchers(string page) => Regex.Matches(page, @"<td>(GV\d+)</td><td>[^<]*</td><td>(\w+)</td><td>([^<]*)</td>").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToArray();

    /// <summary>
    /// Posts all five search fields as blanks, then appends the caller's pairs after them rather
    /// than replacing them, and ends with the Search button.
    /// </summary>
    string Search(params (string, string)[] fields) =>
        browser.Submit("garrivia.aspx", new[] { "MobileNo", "Email", "CampaignCode", "ExternalOrderID", "VoucherNumber" }.Select(f => (f, "")).Concat(fields).Append(("btnSearch", "Search")).ToArray());

    [Fact]
    public void SearchShowsTheMatchingVouchers()
    {
        // A PhoneNo query string alone runs the search, and the rows are compared in page order.
        Assert.Equal(new[] { "GV500000001", "GV100000002" }, Vouchers(browser.Get("garrivia.aspx?PhoneNo=9876500001")).Select(v => v.Split(' ')[0]));
        Assert.Equal(new[] { "GV200000003" }, Vouchers(Search(("Email", "meena@example.com"))).Select(v => v.Split(' ')[0]));
        // Two filters together narrow the result to one voucher.
        Assert.Equal(new[] { "GV100000002" }, Vouchers(Search(("ExternalOrderID", "ORD1002"), ("CampaignCode", "FEST26"))).Select(v => v.Split(' ')[0]));
        Assert.Contains("No voucher found", Browser.Alerts(Search(("VoucherNumber", "GV999999999")))[0]);
    }

    [Fact]
    public void SearchChecksItsFieldsBeforeCallingTheService()
    {
        browser.Get("garrivia.aspx");
        Assert.Equal("Please provide at least one parameter to search", Browser.Alerts(Search()).Single());
        // A five-digit number and a ten-digit number starting with 1 both get the same alert.
        Assert.Equal("Please provide valid Mobile No !!", Browser.Alerts(Search(("MobileNo", "98765"))).Single());
        Assert.Equal("Please provide valid Mobile No !!", Browser.Alerts(Search(("MobileNo", "1234567890"))).Single());
        Assert.Equal("Please provide valid Email !!", Browser.Alerts(Search(("Email", "meena@"))).Single());
        // GV12345 has seven characters, one below the minimum.
        Assert.Equal("Voucher no should be 8 to 22 character !!", Browser.Alerts(Search(("VoucherNumber", "GV12345"))).Single());
        Assert.Empty(Browser.Alerts(Search(("VoucherNumber", "GV200000003"))));
    }

    [Fact]
    public void ExtendInvalidateAndResendChangeTheVoucher()
    {
        browser.Get("garrivia.aspx?PhoneNo=9876500002");
        // GridView1$ctl02 names the controls of the first data row.
        Assert.Equal("Voucher GV200000003 extended to 30/06/2027", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "asked"), ("GridView1$ctl02$ExpireDate", "30/06/2027"), ("GridView1$ctl02$btnExtend", "Extend"))).Single());
        Assert.Equal("Voucher GV200000003 resent by EMAIL", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "asked"), ("GridView1$ctl02$Compflag", "EMAIL"), ("GridView1$ctl02$btnResend", "Resend"))).Single());
        // This Get also refreshes browser.Page, which the next line reads.
        Assert.Contains("<td>Resent</td>", browser.Get("garrivia.aspx?PhoneNo=9876500002"));
        // The extended date persists and the status stays Active.
        Assert.Equal(new[] { "GV200000003 Active 30/06/2027" }, Vouchers(browser.Page));
        Assert.Equal("Voucher GV200000003 invalidated", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "fraud"), ("GridView1$ctl02$btnInvalid", "Invalidate"))).Single());
        // A second invalidation is refused with a different message.
        Assert.Equal("Voucher GV200000003 is invalid", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "again"), ("GridView1$ctl02$btnInvalid", "Invalidate"))).Single());
        Assert.Equal(new[] { "GV200000003 Invalid 30/06/2027" }, Vouchers(browser.Get("garrivia.aspx?PhoneNo=9876500002")));
    }

    [Fact]
    public void RowActionsAskForRemarksDateAndFlagFirst()
    {
        browser.Get("garrivia.aspx?PhoneNo=9876500001");
        Assert.Equal("Remarks required !!", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$btnInvalid", "Invalidate"))).Single());
        Assert.Equal("Expire Date required !!", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "r"), ("GridView1$ctl02$btnExtend", "Extend"))).Single());
        Assert.Equal("Comp flag required !!", Browser.Alerts(browser.Submit("garrivia.aspx", ("GridView1$ctl02$Remarks", "r"), ("GridView1$ctl02$btnResend", "Resend"))).Single());
        // Actions that failed validation leave both vouchers unchanged.
        Assert.Equal(new[] { "GV500000001 Active 31/12/2026", "GV100000002 Active 31/01/2027" }, Vouchers(browser.Get("garrivia.aspx?PhoneNo=9876500001")));
    }
}
