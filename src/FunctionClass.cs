/*
 * Gives the pages one place to query SQL Server and to tidy user input. Each database call opens
 * its own connection from the "ConnectionString" setting, runs one command with the caller's
 * parameters and disposes both before returning, so no connection is shared between calls.
 * ExecuteScalar and ExecuteScalarString both go through Scalar. The remaining members are
 * stateless converters, validators, table and list helpers, and a background HTTP GET.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.WebControls;

public class FunctionClass
{
    string ConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

    public DataTable GetData(string sql, params SqlParameter[] parameters)
    {
        DataTable dt = new DataTable();
        using (SqlConnection con = new SqlConnection(ConnectionString))
        using (SqlCommand cmd = new SqlCommand(sql, con))
        {
            cmd.Parameters.AddRange(parameters);
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                // Fill opens and closes the connection by itself, which is why GetData has no Open
                // call while the other methods do.
                da.Fill(dt);
            }
        }
        return dt;
    }

    public int ExecuteCommand(string sql, params SqlParameter[] parameters)
    {
        using (SqlConnection con = new SqlConnection(ConnectionString))
        using (SqlCommand cmd = new SqlCommand(sql, con))
        {
            cmd.Parameters.AddRange(parameters);
            con.Open();
            return cmd.ExecuteNonQuery();
        }
    }

    object Scalar(string sql, SqlParameter[] parameters)
    {
        using (SqlConnection con = new SqlConnection(ConnectionString))
        using (SqlCommand cmd = new SqlCommand(sql, con))
        {
            cmd.Parameters.AddRange(parameters);
            con.Open();
            return cmd.ExecuteScalar();
        }
    }

    public int ExecuteScalar(string sql, params SqlParameter[] parameters)
    {
        object value = Scalar(sql, parameters);
        // ExecuteScalar gives null when the query returns no rows and DBNull when the first cell
        // is NULL; both read as 0, so a missing row, a NULL and a real zero look the same.
        // Non-numeric text throws.
        if (value == null || value == DBNull.Value)
            return 0;
        return Convert.ToInt32(value);
    }

    public string ExecuteScalarString(string sql, params SqlParameter[] parameters)
    {
        object value = Scalar(sql, parameters);
        // Convert.ToString turns DBNull.Value into an empty string, so no rows and a NULL cell
        // both give "".
        return value == null ? "" : Convert.ToString(value);
    }

    public int StringToInt(string value)
    {
        int result;
        // Null, empty, non-numeric and out-of-range text all give 0, e.g. "12a" and "99999999999"
        // both return 0.
        return int.TryParse(value, out result) ? result : 0;
    }

    public decimal StringToDecimal(string value)
    {
        decimal result;
        return decimal.TryParse(value, out result) ? result : 0;
    }

    public string StringToPhoneNo(string value)
    {
        // Keeps the digits, then only the last ten, e.g. "+1 234-567-89012" gives "123456789012"
        // and then "3456789012"; shorter input is returned whole and null gives "".
        string digits = Regex.Replace(value ?? "", "[^0-9]", "");
        return digits.Length > 10 ? digits.Substring(digits.Length - 10) : digits;
    }

    public bool IsMobileNo(string value)
    {
        return Regex.IsMatch((value ?? "").Trim(), "^[5-9][0-9]{9}$");
    }

    public bool isEmail(string value)
    {
        return Regex.IsMatch((value ?? "").Trim(), @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
    }

    // "dd/MM/yyyy" as the calendars write it to "MM/dd/yyyy" as SQL Server reads a date literal
    public string ConvertMdy(string value)
    {
        string[] parts = value.Split('/');
        // Swaps the first two slash-separated parts, so "a/b/c" becomes "b/a/c"; any other number
        // of parts is returned unchanged.
        return parts.Length == 3 ? parts[1] + "/" + parts[0] + "/" + parts[2] : value;
    }

    public DataTable FilterRecords(DataTable dt, string filter)
    {
        DataTable result = dt.Clone();
        foreach (DataRow row in dt.Select(filter))
        {
            result.ImportRow(row);
        }
        return result;
    }

    public DataTable SortDataTable(DataTable dt, string column)
    {
        DataView dv = dt.DefaultView;
        dv.Sort = column + " ASC";
        return dv.ToTable();
    }

    public void BindDropDown(ref DropDownList ddl, string sql, params SqlParameter[] parameters)
    {
        BindList(ddl, GetData(sql, parameters));
    }

    public void BindListBox(ref ListBox lst, string sql)
    {
        BindList(lst, GetData(sql));
        lst.Items[0].Selected = true;
    }

    // Value from the first column, text from the second, behind a "--Select--" first item
    void BindList(ListControl list, DataTable dt)
    {
        list.Items.Clear();
        list.Items.Add(new ListItem("--Select--", ""));
        foreach (DataRow row in dt.Rows)
        {
            // Column 0 becomes the item value and column 1 the text, so every query bound here
            // must return at least two columns in that order.
            list.Items.Add(new ListItem(row[1].ToString(), row[0].ToString()));
        }
    }

    public string GetMasterId(string pid, string phoneNo)
    {
        // pid goes through StringToInt before it names the table, so a non-numeric pid reads
        // Process_0_Master; the phone is cut to its last ten digits, the lowest Master_Id wins
        // when several rows match, and no match gives "".
        return ExecuteScalarString("SELECT TOP 1 Master_Id FROM Process_" + StringToInt(pid) + "_Master WHERE Phone_No = @Phone_No ORDER BY Master_Id", new SqlParameter("@Phone_No", StringToPhoneNo(phoneNo)));
    }

    public string EncryptString(string text)
    {
        return HttpServerUtility.UrlTokenEncode(Encoding.UTF8.GetBytes(text ?? ""));
    }

    public void ExecuteURLInBackground(string url)
    {
        // Returns at once; the GET runs on a thread-pool task, and its response and any exception,
        // a bad URL included, are discarded, so the caller never learns the outcome.
        Task.Run(() =>
        {
            try
            {
                new WebClient().DownloadString(url);
            }
            catch
            {
            }
        });
    }
}
