using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web.Http.Results;
using System.Xml.Serialization;
using System.Net.Http.Headers;

public partial class DynamicAppAPI : System.Web.UI.Page
{
}
