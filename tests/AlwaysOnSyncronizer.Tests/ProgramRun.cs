using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace AlwaysOnSyncronizer.Tests
{
    /// <summary>
    /// Runs the built program as a process in a new working folder, with standard input closed,
    /// alone or against the SQL Server stand-ins and an SMTP server on free loopback ports.
    /// </summary>
    public class ProgramRun
    {
        /// <summary>
        /// A relative path is made absolute against the current directory; a missing ProgramFolder
        /// key makes First throw on the type's first use.
        /// </summary>
        public static readonly string ProgramFolder = Path.GetFullPath(Metadata("ProgramFolder"));

        /// <summary>
        /// Each instance gets a new folder under the temp directory, used as the program's working
        /// directory.
        /// </summary>
        public string WorkingFolder { get; } = Directory.CreateTempSubdirectory("AlwaysOnSyncronizer").FullName;
        public int ExitCode { get; private set; }
        public string Log { get; private set; }
        public string Primary { get; private set; }
        public string Secondary { get; private set; }
        public string Mail { get; private set; }

        static string Metadata(string key)
        {
            return typeof(ProgramRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public void Run()
        {
            Run(Path.Combine(ProgramFolder, "AlwaysOnSyncronizer.dll"));
        }

        void Run(string program)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + program + "\"")
            {
                WorkingDirectory = WorkingFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (Process process = Process.Start(start))
            {
                // Closing standard input makes any read of it by the program see end of input at
                // once instead of waiting.
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEndAsync().Result;
                // Log is all of standard output followed by all of standard error, not interleaved
                // in time order.
                Log = process.StandardOutput.ReadToEnd() + error;
                if (!process.WaitForExit(120000))
                    throw new TimeoutException("The program did not exit: " + Log);
                ExitCode = process.ExitCode;
            }
        }

        /// <summary>
        /// Runs with the sample Servers.config pointed at a primary stand-in answering from
        /// primary.json and a secondary stand-in with no answers, every Script* option and
        /// ExecuteScriptFiles false but the ones named, and ScriptJobsToExclude when given. Changed
        /// appSettings run a copy of the program, beside its own copy of the program's .config,
        /// with the SMTP server on Port.
        /// </summary>
        public void RunWithStandIns(string[] options_turned_on, IDictionary<string, string> settings = null, string jobs_to_exclude = null)
        {
            // Every started server goes in this list, so the finally block kills it even when a
            // later step throws.
            List<Process> servers = new List<Process>();
            StringBuilder primary = new StringBuilder(), secondary = new StringBuilder(), mail = new StringBuilder();

            try
            {
                int primary_port = FreePort(), secondary_port = FreePort();
                // Only the primary gets an answers file; the secondary answers each request with
                // no result set and just prints it.
                servers.Add(StartServer("dotnet", string.Format("\"{0}\" {1} \"{2}\"", Metadata("StandIn"), primary_port, Metadata("PrimaryAnswers")), primary_port, primary));
                servers.Add(StartServer("dotnet", string.Format("\"{0}\" {1}", Metadata("StandIn"), secondary_port), secondary_port, secondary));

                XDocument servers_config = XDocument.Load(Path.Combine(ProgramFolder, "Servers.config"));
                // Sets each element named Script* or ExecuteScriptFiles whose text parses as true
                // or false; an element whose text is not a bool, such as a regex list, keeps its
                // value.
                foreach (XElement option in servers_config.Descendants().Where(e => (e.Name.LocalName.StartsWith("Script") || e.Name.LocalName == "ExecuteScriptFiles") && bool.TryParse(e.Value, out _)))
                    option.Value = options_turned_on.Contains(option.Name.LocalName) ? "true" : "false";
                if (jobs_to_exclude != null)
                    servers_config.Descendants("ScriptJobsToExclude").Single().Value = jobs_to_exclude;
                // Single throws unless the sample has exactly one such element; "host,port" is the
                // SqlClient form for a TCP port.
                servers_config.Descendants("PrimaryReplica").Single().Value = "127.0.0.1," + primary_port;
                servers_config.Descendants("SecondaryReplica").Single().Value = "127.0.0.1," + secondary_port;
                // Saved in the working folder because the program reads Servers.config from its
                // current directory.
                servers_config.Save(Path.Combine(WorkingFolder, "Servers.config"));

                string program = Path.Combine(ProgramFolder, "AlwaysOnSyncronizer.dll");
                if (settings != null)
                {
                    int smtp_port = FreePort();
                    // -n keeps aiosmtpd from switching to another user and -l sets the listen
                    // address; what it prints becomes Mail.
                    servers.Add(StartServer("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + smtp_port, smtp_port, mail));

                    // The host resolves links to the program, so its files are copied; the folders are linked.
                    foreach (string file in Directory.GetFiles(ProgramFolder).Where(f => !f.EndsWith(".config")))
                        File.Copy(file, Path.Combine(WorkingFolder, Path.GetFileName(file)));
                    // Scripts is not linked, so the program creates its own Scripts folder in the
                    // working folder, where ScriptFile looks.
                    foreach (string folder in Directory.GetDirectories(ProgramFolder).Where(f => Path.GetFileName(f) != "Scripts"))
                        Directory.CreateSymbolicLink(Path.Combine(WorkingFolder, Path.GetFileName(folder)), folder);

                    XDocument config = XDocument.Load(Path.Combine(ProgramFolder, "AlwaysOnSyncronizer.dll.config"));
                    // Port is appended last, so it wins over any Port in settings; Single throws
                    // for a key the .config lacks, so only existing keys can be changed.
                    foreach (KeyValuePair<string, string> setting in settings.Append(new KeyValuePair<string, string>("Port", smtp_port.ToString())))
                        config.Descendants("add").Single(a => (string)a.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
                    config.Save(Path.Combine(WorkingFolder, "AlwaysOnSyncronizer.dll.config"));
                    // .NET reads the .dll.config beside the app, so running the copy picks up the
                    // edited settings.
                    program = Path.Combine(WorkingFolder, "AlwaysOnSyncronizer.dll");
                }

                Run(program);
            }
            finally
            {
                foreach (Process server in servers)
                {
                    // Kill(true) also ends child processes; WaitForExit() with no timeout also
                    // waits until the redirected output has been read, so the builders below are
                    // complete.
                    server.Kill(true);
                    server.WaitForExit();
                }
            }

            Primary = primary.ToString();
            Secondary = secondary.ToString();
            Mail = mail.ToString();
        }

        /// <summary>
        /// The text of the one script file of that kind, e.g. "Logins", that the run wrote.
        /// </summary>
        public string ScriptFile(string kind)
        {
            // Searches every folder under Scripts; Single throws when no file or more than one
            // file matches.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(WorkingFolder, "Scripts"), "*_" + kind + "_*.sql", SearchOption.AllDirectories).Single());
        }

        static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port, which is released at once so a
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process StartServer(string command, string arguments, int port, StringBuilder output)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true };
            // Makes Python write each line at once, so OutputDataReceived sees it before the
            // process is killed; dotnet ignores it.
            start.Environment["PYTHONUNBUFFERED"] = "1";
            Process server = Process.Start(start);
            // The handler runs on other threads, hence the lock; the final event's null Data
            // appends an empty line.
            server.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();

            // Polls every 100 ms until a TCP connection succeeds; after 30 s, or once the process
            // has exited, the SocketException propagates. The probe connection closes without
            // sending anything.
            for (Stopwatch waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return server;
                }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(30) && !server.HasExited)
                {
                }
            }
        }
    }
}
