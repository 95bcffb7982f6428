/*
 * Integration tests that run the setup's example program against the SQL Server stub and check the
 * web.config it writes. Each test gets a fresh stub on its own port with admin login sa and
 * password secret. Each test also gets a private copy of the web application in a temp folder,
 * which Dispose removes after killing the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class SetupTests : IDisposable
    {
        private readonly int port = Run.FreePort();
        private readonly Process server;
        private readonly string web = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public SetupTests()
        {
            this.server = Run.Start("mono", Path.Combine(Run.Root, "stubs/SqlServer/bin/SqlServer.exe") + " " + this.port + " sa secret");
            // Reading the stub's first line waits for its "Listening" message, so the setup never
            // connects before the port is open.
            this.server.StandardOutput.ReadLine();
            string source = Path.Combine(Run.Root, "001_ScrumFactoryServicesWeb/src");
            // The setup edits web.config in place, so it works on a copy and the sources stay
            // untouched.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = this.web + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        public void Dispose()
        {
            this.server.Kill();
            Directory.Delete(this.web, true);
        }

        private string WebConfig
        {
            get { return File.ReadAllText(Path.Combine(this.web, "web.config")); }
        }

        [Fact]
        public void InstallingTwiceTakesTheNextFreeDatabase()
        {
            // The second install expects ScrumFactory to exist already and the next database to be
            // ScrumFactory_1.
            Assert.Equal(0, this.Setup("secret").ExitCode);
            Assert.Contains("Initial Catalog=ScrumFactory;", this.WebConfig);
            Assert.Equal(0, this.Setup("secret").ExitCode);
            Assert.Contains("Initial Catalog=ScrumFactory_1;", this.WebConfig);
        }

        [Fact]
        public void WrongAdminPasswordFailsAndLeavesWebConfig()
        {
            string before = this.WebConfig;
            Process setup = this.Setup("wrong");
            // The stub's failed-login error reaches stderr through Program.Run, which then rolls
            // back and returns 1.
            Assert.Contains("Login failed for user 'sa'.", setup.StandardError.ReadToEnd());
            Assert.NotEqual(0, setup.ExitCode);
            Assert.Equal(before, this.WebConfig);
        }

        private Process Setup(string password)
        {
            // DB_SERVER uses the host,port form so the connection reaches the stub's port.
            Process setup = Run.Start("mono", Path.Combine(Run.Root, "002_ScrumFactorySetupCustom/example/bin/ScrumFactory.Setup.Example.exe")
                + " /DB_SERVER=127.0.0.1," + this.port + " /DB_USER=sa /DB_PASS=" + password + " /TARGETDIR=" + this.web + " /TARGETVDIR=sf /TARGETSITE=/LM/W3SVC/1");
            setup.WaitForExit();
            return setup;
        }
    }
}
