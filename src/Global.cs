using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;

public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        SqlDependency.Start(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
    }
}

namespace ASP
{
    // The name the precompiled pages' ApplicationInstance properties cast to; Global.asax inherits Global
    public class global_asax : Global
    {
    }
}
