using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlwaysOnSyncronizer.Tests
{
    /// <summary>
    /// The program's tasks, each run against the stand-ins with only the option it checks turned on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Splits on LF, drops a trailing CR and every empty line, so comparisons ignore CRLF
        /// versus LF and blank lines; e.g. "a\r\n\r\nb\n" gives ["a", "b"].
        /// </summary>
        static string[] Lines(string text)
        {
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void Deploy_installs_is_object_exists_and_every_deployment_script()
        {
            ProgramRun run = new ProgramRun();
            // With no option turned on, deployment still happens: each script's text, with
            // trailing white space trimmed, must appear verbatim among the requests the primary
            // printed.
            run.RunWithStandIns(new string[0]);

            Assert.Contains("CREATE PROCEDURE dbo.is_object_exists (@name sysname)", run.Primary);
            foreach (string file in Directory.GetFiles(Path.Combine(ProgramRun.ProgramFolder, "DeploymentScripts"), "*.sql"))
                Assert.Contains(File.ReadAllText(file).TrimEnd(), run.Primary);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void Logins_are_scripted_with_a_guarded_drop_before_each_create()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptLogins" });

            // Comparing whole arrays also fixes the order: each guarded DROP comes right before
            // its CREATE, and retired_user gets a DROP with no CREATE.
            Assert.Equal(new[]
            {
                "IF EXISTS(SELECT * FROM sys.server_principals WHERE name = 'app_reader') DROP LOGIN [app_reader];",
                "CREATE LOGIN [app_reader] WITH PASSWORD = 0x0200A1B2C3D4 HASHED, SID = 0x5A3C1E2F7B9D4E6A8C0B1D2E3F405162, DEFAULT_DATABASE = [master], CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;",
                "IF EXISTS(SELECT * FROM sys.server_principals WHERE name = 'CONTOSO\\etl_service') DROP LOGIN [CONTOSO\\etl_service];",
                "CREATE LOGIN [CONTOSO\\etl_service] FROM WINDOWS WITH DEFAULT_DATABASE = [master];",
                "IF EXISTS(SELECT * FROM sys.server_principals WHERE name = 'retired_user') DROP LOGIN [retired_user];",
            }, Lines(run.ScriptFile("Logins")));
            // The procedure's name in the primary's printed requests shows the program called it
            // there.
            Assert.Contains("dbo.insert_server_principals_snapshot", run.Primary);
        }

        [Fact]
        public void Permissions_are_scripted()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptPermissions" });

            Assert.Equal(new[]
            {
                "GRANT VIEW SERVER STATE TO [app_reader];",
                "GRANT ALTER ANY LOGIN TO [CONTOSO\\etl_service] WITH GRANT OPTION;",
            }, Lines(run.ScriptFile("Permissions")));
            // The permissions query must be sent with @all_objects = 0 in its text.
            Assert.Contains("dbo.get_permissions @all_objects = 0", run.Primary);
            Assert.Contains("dbo.insert_permissions_snapshot", run.Primary);
        }

        [Theory]
        [InlineData("^syspolicy_")]
        [InlineData("^syspolicy_,")]
        public void Jobs_are_scripted_by_SMO_but_the_excluded_ones(string jobs_to_exclude)
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptJobs" }, jobs_to_exclude: jobs_to_exclude);

            string script = run.ScriptFile("Jobs");
            // The literal LF breaks require the script file to use LF line endings, with the
            // guarded delete following a GO and a blank line.
            Assert.Contains("GO\n\nIF EXISTS (SELECT * FROM msdb.dbo.sysjobs j WHERE j.name = N'Nightly backup') EXEC msdb.dbo.sp_delete_job @job_name= N'Nightly backup', @delete_unused_schedule = 1;\n", script);
            Assert.Contains("EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=N'Nightly backup'", script);
            Assert.Contains("@command=N'EXEC dbo.backup_user_databases @type = ''FULL'';'", script);
            Assert.Contains("msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'Daily at 23:00'", script);
            // The file must end with the EndSave label, a blank line and GO.
            Assert.EndsWith("EndSave:\n\nGO\n", script);
            Assert.DoesNotContain("syspolicy_purge_history", script);
            Assert.Contains("dbo.insert_jobs_snapshot", run.Primary);
        }

        [Fact]
        public void Jobs_to_delete_are_scripted()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptJobsToDelete" });

            Assert.Contains("EXEC msdb.dbo.sp_delete_job @job_name=N'Old export', @delete_unused_schedule=1;", run.ScriptFile("JobsToDelete"));
        }

        [Fact]
        public void Linked_servers_are_scripted_by_SMO_and_not_run_on_the_secondary()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptLinkedServers", "ExecuteScriptFiles" });

            Assert.Contains("EXEC master.dbo.sp_addlinkedserver @server = N'REMOTE1', @srvproduct=N'SQL Server'", run.ScriptFile("LinkedServers"));
            Assert.Contains("dbo.insert_linked_servers_snapshot", run.Primary);
            // Even with ExecuteScriptFiles on, REMOTE1 is scripted but must not appear in any
            // request the secondary printed.
            Assert.DoesNotContain("REMOTE1", run.Secondary);
        }

        [Fact]
        public void Configurations_are_scripted_with_sp_configure()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptConfigurations" });

            Assert.Equal(new[]
            {
                "EXEC sys.sp_configure 'max degree of parallelism', 4; RECONFIGURE WITH OVERRIDE;",
                "EXEC sys.sp_configure 'cost threshold for parallelism', 50; RECONFIGURE WITH OVERRIDE;",
            }, Lines(run.ScriptFile("Configurations")));
            Assert.Contains("dbo.insert_configurations_snapshot", run.Primary);
        }

        [Fact]
        public void Operators_are_altered_from_sysoperators_and_created_by_SMO()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptOperators" });

            // Unlike the other kinds, operators is matched in lower case; on Linux the file search
            // is case-sensitive, so the file's name must use it.
            string script = run.ScriptFile("operators");
            Assert.Contains("EXEC msdb.dbo.sp_add_operator @name=N'Ops Team'", script);
            // The update block is one string joined with LF, so its indentation, leading commas
            // and line breaks must match exactly.
            Assert.Contains(string.Join("\n",
                "EXEC msdb.dbo.sp_update_operator",
                "   @name = 'DBA Pager'",
                "  ,@new_name = 'DBA Pager'",
                "  ,@enabled = 1",
                "  ,@email_address = 'dba@example.com'",
                "  ,@pager_address = 'dba-pager@example.com'",
                "  ,@weekday_pager_start_time = 80000",
                "  ,@weekday_pager_end_time = 180000",
                "  ,@saturday_pager_start_time = 90000",
                "  ,@saturday_pager_end_time = 170000",
                "  ,@sunday_pager_start_time = 0",
                "  ,@sunday_pager_end_time = 235959",
                "  ,@pager_days = 62",
                "  ,@netsend_address = '';"), script);
            Assert.Contains("dbo.insert_operators_snapshot", run.Primary);
        }

        [Fact]
        public void The_summary_mail_has_a_line_for_each_category()
        {
            ProgramRun run = new ProgramRun();
            // Passing settings makes ProgramRun run a copy of the program with SendMail and ToList
            // changed and an SMTP server capturing what is sent.
            run.RunWithStandIns(new[] { "ScriptLogins", "ScriptPermissions", "ScriptJobs", "ScriptJobsToDelete", "ScriptLinkedServers", "ScriptConfigurations", "ScriptOperators" },
                new Dictionary<string, string> { ["SendMail"] = "true", ["ToList"] = "dba-team@example.com,audit@example.com" });

            // The subject must appear on exactly one line of the captured output.
            Assert.Single(run.Mail.Split('\n'), l => l.StartsWith("Subject: AlwaysOnSyncronizer Execution Summary Report"));
            Assert.Contains("From: alwayson-syncronizer@example.com", Lines(run.Mail));
            // ToList's comma-separated addresses must come out in the To header separated by a
            // comma and a space.
            Assert.Contains("To: dba-team@example.com, audit@example.com", Lines(run.Mail));
            // The body comes quoted-printable.
            string body = Regex.Replace(run.Mail.Replace("=\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
            // Each category's sentence, with its count, must be a whole line of the decoded body.
            foreach (string line in new[]
            {
                "Found 3 Logins differences...", "Found 2 permissions differences...", "Found 1 Jobs differences...",
                "Found 1 Jobs to delete...", "Found 1 server linked servers differences...",
                "Found 2 server level configuration differences...", "Found 2 operators differences...",
            })
                Assert.Contains(line, Lines(body));
        }

        [Fact]
        public void Every_statement_but_the_linked_servers_reaches_the_secondary()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptLogins", "ScriptPermissions", "ScriptJobs", "ScriptJobsToDelete", "ScriptLinkedServers", "ScriptConfigurations", "ScriptOperators", "ExecuteScriptFiles" });

            foreach (string kind in new[] { "Logins", "Permissions", "Jobs", "JobsToDelete", "Configurations", "operators" })
            {
                // Comment lines and GO separators are skipped; each remaining line is split on
                // semicolons and every trimmed piece must occur somewhere in the secondary's
                // printed requests, so batching and order are not checked.
                foreach (string line in Lines(run.ScriptFile(kind)).Where(l => !l.StartsWith("--") && l != "GO"))
                {
                    foreach (string statement in line.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
                        Assert.Contains(statement, run.Secondary);
                }
            }
            // LinkedServers is left out of the kinds above and checked here instead.
            Assert.DoesNotContain("REMOTE1", run.Secondary);
        }

        [Fact]
        public void Nothing_reaches_the_secondary_when_ExecuteScriptFiles_is_false()
        {
            ProgramRun run = new ProgramRun();
            run.RunWithStandIns(new[] { "ScriptLogins", "ScriptConfigurations" });

            Assert.Contains("The configuration option ExecuteScriptFiles is false. Synchronizaion scripts will not be executed.", run.Log);
            // The one line is the secondary's own listening message from startup; a connection or
            // login prints nothing, so any batch or RPC sent to it would add a line.
            Assert.Single(Lines(run.Secondary));
        }
    }
}
