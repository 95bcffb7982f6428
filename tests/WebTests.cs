/*
 * Starts the web application's serve script on a free port, with and without a virtual directory.
 * It polls loginHelp.aspx until the page answers 200, then expects the page to show the address
 * built from the request's Host header, the port and the virtual directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    public class WebTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("/sf")]
        public void LoginHelpShowsTheServerAddress(string vdir)
        {
            int port = Run.FreePort();
            Process web = Run.Start(Path.Combine(Run.Root, "001_ScrumFactoryServicesWeb/serve"), port + " " + vdir, false);
            try
            {
                string page = "";
                // For up to 90 seconds, the request is retried every half second while the server
                // is still starting.
                for (DateTime end = DateTime.Now.AddSeconds(90); !page.StartsWith("HTTP/1.1 200") && DateTime.Now < end; Thread.Sleep(500))
                    page = Get(port, vdir + "/loginHelp.aspx");
                Assert.Contains("http://factory.example:" + port + vdir + "</p>", page);
            }
            finally
            {
                Run.Stop(web);
            }
        }

        private static string Get(int port, string path)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    NetworkStream stream = client.GetStream();
                    // Sending Connection: close makes the server end the stream, so ReadToEnd
                    // returns.
                    byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: factory.example\r\nConnection: close\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    return new StreamReader(stream).ReadToEnd();
                }
            }
            catch (SocketException)
            {
                // A refused connection means the server is not listening yet, and the empty page
                // keeps the loop polling.
                return "";
            }
        }
    }
}
