/*
 * Helpers that let the tests find the repository root, pick a loopback port and start or stop the
 * project's programs under Mono. Start gives each child MONO_PATH entries pointing at the built
 * stub and setup folders, and Stop ends a process with a plain kill, then waits for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
    /// <summary>
    /// Starts the project's programs the way the README does.
    /// </summary>
    internal static class Run
    {
        /// <summary>
        /// FindRoot climbs from the test assembly's folder, one parent at a time, until it reaches
        /// the folder that holds Security.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is then released so a
            // child program can listen on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Start(string file, string arguments, bool redirect = true)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = redirect, RedirectStandardError = redirect };
            // MONO_IOMAP=all makes Mono map Windows-style paths and names case-insensitively onto
            // the file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // These folders let Mono load the DirectoryServices stub and the setup's assemblies.
            info.EnvironmentVariables["MONO_PATH"] = Path.Combine(Root, "stubs/System.DirectoryServices/bin") + ":" + Path.Combine(Root, "002_ScrumFactorySetupCustom/example/bin");
            return Process.Start(info);
        }

        public static void Stop(Process process)
        {
            // kill sends SIGTERM so the program can shut down, and the second wait lets the
            // Process object see its exit.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }

        private static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "Security.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
