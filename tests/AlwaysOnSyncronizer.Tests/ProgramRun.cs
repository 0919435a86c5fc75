using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlwaysOnSyncronizer.Tests
{
    /// <summary>
    /// Runs the built program as a process in a new working folder, with standard input closed.
    /// </summary>
    public class ProgramRun
    {
        public static readonly string ProgramFolder = Path.GetFullPath(typeof(ProgramRun).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramFolder").Value);

        public string WorkingFolder { get; } = Directory.CreateTempSubdirectory("AlwaysOnSyncronizer").FullName;
        public int ExitCode { get; private set; }
        public string Log { get; private set; }

        public void Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(ProgramFolder, "AlwaysOnSyncronizer.dll"))
            {
                WorkingDirectory = WorkingFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEndAsync().Result;
                Log = process.StandardOutput.ReadToEnd() + error;
                if (!process.WaitForExit(120000))
                    throw new TimeoutException("The program did not exit: " + Log);
                ExitCode = process.ExitCode;
            }
        }
    }
}
