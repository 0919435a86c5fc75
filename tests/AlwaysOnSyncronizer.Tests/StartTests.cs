/*
 * Runs the program through ProgramRun and checks its log and exit code when the server list in
 * Servers.config is empty or the file is absent.
 */
using System.IO;
using Xunit;

namespace AlwaysOnSyncronizer.Tests
{
    public class StartTests
    {
        [Fact]
        public void An_empty_server_list_exits_with_2()
        {
            ProgramRun run = new ProgramRun();
            // An empty ArrayOfServerSettings element gives a list of zero servers.
            File.WriteAllText(Path.Combine(run.WorkingFolder, "Servers.config"), "<?xml version=\"1.0\"?><ArrayOfServerSettings />");

            run.Run();

            Assert.Contains("AlwaysOnSyncronizer Version 1.0.0.0", run.Log);
            Assert.Contains("The number of SQL instances found in Servers.Config is smaller than 1", run.Log);
            Assert.Equal(2, run.ExitCode);
        }

        [Fact]
        public void A_missing_server_list_exits_with_1()
        {
            // No Servers.config is written here, so the file is missing.
            ProgramRun run = new ProgramRun();

            run.Run();

            Assert.Contains("System.IO.FileNotFoundException", run.Log);
            Assert.Equal(1, run.ExitCode);
        }
    }
}
