/*
 * Custom install action that creates the application database on a SQL Server and points the web
 * application's config at it. The installer passes DB_SERVER, DB_USER, DB_PASS, TARGETDIR,
 * TARGETVDIR and TARGETSITE through Context.Parameters. Install runs CreateDB before
 * UpdateWebConfig, because CreateDB settles DBName and UpdateWebConfig then writes a connection
 * string that uses it. Commit opens the site in a browser, and Rollback and Uninstall only defer
 * to the base class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.DirectoryServices;
using System.Configuration;
using System.Web.Configuration;
using System.Diagnostics;

namespace ScrumFactory.Setup.Custom
{
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        #region Fields

        /// <summary>
        /// Suffix counter for DBName, raised by GoToNextDBName each time the current name is found
        /// to already exist.
        /// </summary>
        private int dbCount = 0;
        /// <summary>
        /// Name of the database to create, shared by SetScriptDBName, SiteSimpleConnectionString
        /// and, through it, the config written by UpdateWebConfig.
        /// </summary>
        private string DBName = "ScrumFactory";

        #endregion

        #region Installer Handle

        public Installer()
        {
            InitializeComponent();
        }

        #endregion

        #region Config values

        #region Custom Action Args

        private string ServerName
        {
            get
            {
                return this.Context.Parameters["DB_SERVER"];
            }
        }

        private string DBUser
        {
            get
            {
                return this.Context.Parameters["DB_USER"];
            }
        }

        private string DBPassword
        {
            get
            {
                return this.Context.Parameters["DB_PASS"];
            }
        }

        /// <summary>
        /// Missing parameters become empty strings rather than nulls. With no Initial Catalog set,
        /// the script runs against the login's default database.
        /// </summary>
        private string AdminConnectionString
        {
            get
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = ServerName ?? "";
                builder.UserID = DBUser ?? "";
                builder.Password = DBPassword ?? "";
                return builder.ConnectionString;
            }
        }

        private string SiteConnectionString
        {
            get
            {
                // Wraps SiteSimpleConnectionString in an Entity Framework connection string, with
                // the inner string enclosed in doubled quotes.
                return @"metadata=res://*/ScrumFactory.csdl|res://*/ScrumFactory.ssdl|res://*/ScrumFactory.msl;provider=System.Data.SqlClient;provider connection string=""" + SiteSimpleConnectionString + @"""";
            }
        }

        private string SiteSimpleConnectionString
        {
            get
            {
                return string.Format("Data Source={0};Initial Catalog={1};User ID=sf_db_user;Password=sf;MultipleActiveResultSets=True", ServerName, DBName);
            }
        }

        private string WebAppName
        {
            get
            {
                return this.Context.Parameters["TARGETVDIR"];
            }
        }

        private string WebAppPhysicalPath
        {
            get
            {
                // Folder holding DB_SCRIPT.sql, under the install directory, for example TARGETDIR
                // "C:\Site" gives "C:\Site\App_Data\DB_SCRIPT".
                return this.Context.Parameters["TARGETDIR"] + @"\App_Data\DB_SCRIPT";
            }
        }

        #endregion

        #region Get Site Info

        private DirectoryEntry GetIIsSiteEntry()
        {
            string val = this.Context.Parameters["TARGETSITE"];
            if (val.StartsWith(@"/LM/"))
                val = val.Substring(4);
            return new DirectoryEntry(@"IIS://LocalHost/" + val);
        }

        private string SiteName
        {
            get
            {
                DirectoryEntry iisSiteEntry = GetIIsSiteEntry();
                if (iisSiteEntry == null)
                    return "http://localhost";
                else
                {
                    PropertyValueCollection serverBindings = iisSiteEntry.Properties["ServerBindings"];
                    if (serverBindings.Count == 0)
                        return "http://localhost/";
                    else
                    {
                        string[] bindingStr = serverBindings[0].ToString().Split(':');
                        string Port = bindingStr[1];
                        string HostName = bindingStr[2];
                        if(HostName.Length==0)
                            HostName = "localhost";
                        return "http://" + HostName + ":" + Port + "/";
                    }
                }
            }
        }

        #endregion

        #region DB Script

        private string SetScriptDBName(string script)
        {
            // Probes ScrumFactory, then ScrumFactory_1, ScrumFactory_2 and so on, until a name
            // fails to open, so an existing database is not overwritten.
            while (DBAlreadyCreated)
                GoToNextDBName();
            // Only the bracketed form "[ScrumFactory]" in the script is renamed.
            script = script.Replace("[ScrumFactory]", "[" + DBName + "]");
            return script;
        }

        private bool DBAlreadyCreated
        {
            get
            {
                // Any failure to open, including bad credentials or an unreachable server, counts
                // as "not created".
                try
                {
                    SqlConnection conn = new SqlConnection(SiteSimpleConnectionString);
                    conn.Open();
                    conn.Close();
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        private void GoToNextDBName()
        {
            dbCount++;
            DBName = "ScrumFactory_" + dbCount;
        }
        #endregion

        #endregion

        #region Tasks

        private void CreateDB()
        {
            string scriptPath = WebAppPhysicalPath + @"\DB_SCRIPT.sql";
            string script = File.ReadAllText(scriptPath);
            script = SetScriptDBName(script);
            // SqlCommand cannot run the GO batch separator, so the script is split on lines
            // containing only GO (any case) and each batch is sent on its own.
            IEnumerable<string> commands = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            using (SqlConnection conn = new SqlConnection(AdminConnectionString))
            {
                conn.Open();
                foreach (string command in commands)
                {
                    // Whitespace-only pieces, such as the text after a trailing GO, are skipped.
                    if (command.Trim() != "")
                        new SqlCommand(command, conn).ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        private void UpdateWebConfig()
        {
            DirectoryEntry iisSiteEntry = GetIIsSiteEntry();

            // The site's ServerComment (its display name in IIS) is the site argument that
            // OpenWebConfiguration expects.
            String serverComment = iisSiteEntry.Properties["ServerComment"].Value.ToString();
            // Retrieve configurations of the web site
            System.Configuration.Configuration _webConfig =
                WebConfigurationManager.OpenWebConfiguration("/" + WebAppName, serverComment);

            // Read and Modify configuration 

            _webConfig.ConnectionStrings.ConnectionStrings["ScrumFactoryEntitiesConnectionString"].ConnectionString = SiteConnectionString;

            // Save Configuration
            _webConfig.Save();
        }

        #endregion

        #region Install/Commit/Rollback/Uninstall

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            // Base install runs first, so the standard install state is saved before the database
            // work.
            base.Install(stateSaver);
            try
            {
                CreateDB();
                UpdateWebConfig();
            }
            catch (Exception ex)
            {
                // Rewraps any failure as an InstallException that carries only the original
                // message, which fails the install step.
                throw new InstallException(ex.Message);
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            try
            {
                string openUrl = SiteName + WebAppName;
                Process.Start(openUrl);
            }
            catch (Exception){}
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        #endregion

        #region Dispose
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion


        #region Component Designer generated code

        /// <summary>
        /// Container created by InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
