/*
 * Page that exposes the request's host authority and the application's virtual root path as public
 * string properties.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ScrumFactory.Services.Web
{
    public class loginHelp : System.Web.UI.Page
    {
        public string SERVER_NAME
        {
            get
            {
                // Authority includes the port when it is not the scheme's default, e.g.
                // "host:8080".
                return Request.Url.Authority;
            }
        }
        public string APPLICATION_NAME
        {
            get
            {
                string appPath = HttpRuntime.AppDomainAppVirtualPath;
                // A root application gives an empty string; otherwise "app/" becomes "/app"
                // through the two checks below.
                if (appPath == "/")
                    return string.Empty;
                if (!appPath.StartsWith("/")) appPath = "/" + appPath;
                if (appPath.EndsWith("/")) appPath = appPath.Substring(0, appPath.Length - 1);
                return appPath;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {

        }      
    }
}
