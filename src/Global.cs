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

    // Mono's ScriptModule takes every JSON post to a page for a page method call; only "page.aspx/Method" is one
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        if (Request.PathInfo == "" && (Request.ContentType ?? "").StartsWith("application/json"))
            Request.ContentType = "text/plain";
    }
}

namespace ASP
{
    // The name the precompiled pages' ApplicationInstance properties cast to; Global.asax inherits Global
    public class global_asax : Global
    {
    }
}
