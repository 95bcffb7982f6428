// Does Windows Installer's part for the setup's custom action, which Mono's installutil can't (it sets no
// Context): sets the Installer's Context.Parameters from arguments like /DB_SERVER=..., calls Install and then
// Commit, or Rollback when Install fails; with /u, Uninstall. As IIS maps the site's virtual directory to the
// web application's folder, it runs the Installer in an ASP.NET application domain for /TARGETVDIR on TARGETDIR.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Web.Hosting;
using Installer = ScrumFactory.Setup.Custom.Installer;

namespace ScrumFactory.Setup.Example
{
    public class Program : MarshalByRefObject
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> parameters = Parse(args);
            string vdir, dir;
            parameters.TryGetValue("TARGETVDIR", out vdir);
            parameters.TryGetValue("TARGETDIR", out dir);
            Program host = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/" + vdir, Path.GetFullPath(dir ?? "."));
            return host.Run(parameters, Array.IndexOf(args, "/u") >= 0);
        }

        public int Run(Dictionary<string, string> parameters, bool uninstall)
        {
            Installer installer = new Installer();
            installer.Context = new InstallContext();
            foreach (KeyValuePair<string, string> parameter in parameters)
                installer.Context.Parameters[parameter.Key] = parameter.Value;
            IDictionary state = new Hashtable();
            if (uninstall)
            {
                installer.Uninstall(state);
                return 0;
            }
            try
            {
                installer.Install(state);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                installer.Rollback(state);
                return 1;
            }
            installer.Commit(state);
            return 0;
        }

        private static Dictionary<string, string> Parse(string[] args)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg.StartsWith("/") && equals > 0)
                    parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            }
            return parameters;
        }
    }
}
