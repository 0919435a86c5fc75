/*
 * Generates T-SQL scripts from the first configured primary replica and then runs them against
 * each configured secondary. The primary's stored procedures list differing logins, permissions,
 * agent jobs, jobs to delete, linked servers, configurations and operators, and each kind is
 * written into its own .sql file in one timestamped folder. Main loads the server list and calls
 * DoWork once per entry. Only the first call deploys helper objects, writes the scripts and mails
 * a summary, while every call with ExecuteScriptFiles set runs the folder's files against its own
 * secondary. Static fields hold the state shared between calls, and errors are mostly logged
 * through log4net rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data;
using System.Data.OleDb;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Diagnostics;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.Data.SqlTypes;


namespace AlwaysOnSyncronizer
{
    /// <summary>
    /// All members are static, and the run's shared state lives in static fields, so the outcome of
    /// each DoWork call depends on the order in which Main makes the calls.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Logger named after the Program type, shared by the three WriteToLog overloads.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Version string of the executing assembly, set in Main and written in the log header.
        /// </summary>
        private static string assembly;
        /// <summary>
        /// Product name read in Main, sent as Application Name in every connection string and used
        /// as the console title.
        /// </summary>
        private static string application_name;
        /// <summary>
        /// Set by CreateScriptFolder only when it has created the folder itself, so later scripting
        /// steps skip the call; it stays false when the folder already existed.
        /// </summary>
        private static bool is_script_folder_exists = false;
        /// <summary>
        /// Starts true and is cleared by the first DoWork call, so scripts are generated from the
        /// first ServerSettings entry only; later entries just execute what that call wrote.
        /// </summary>
        private static bool is_generate_scripts = true;
        /// <summary>
        /// Timestamped output folder chosen by the first DoWork call and reused by every later call
        /// to find the .sql files to execute.
        /// </summary>
        private static string script_folder = string.Empty;

        /// <summary>
        /// Reads the assembly's AssemblyProductAttribute; when the attribute is absent, indexing
        /// the empty array throws, which Main catches and turns into exit code 1.
        /// </summary>
        public static string ProductName
        {
            get
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                object[] customAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)customAttributes[0];
                return productAttribute.Product;
            }
        }

        /// <summary>
        /// Runs the whole job and ends through ExitApplication on every path: 2 when no server is
        /// configured, 1 when setup throws, 0 otherwise. Each ServerSettings entry is processed in
        /// its own try block, so one entry's failure is logged and the next entry still runs.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Runs before anything is logged so that the log field writes through the loaded
                // log4net configuration.
                XmlConfigurator.Configure();
                application_name = Program.ProductName;

                assembly = GetAssemblyVersion();

                // Load fills ServerSettingsList, which is checked next; an exception here skips
                // every entry and exits with code 1.
                Servers servers = new Servers();
                servers.Load();

                WriteToLog("", "Info", "");
                WriteToLog("", "Info", "----------------------------------------------");
                WriteToLog("", "Info", string.Format("{0} Version {1}", application_name, assembly));

                if (servers.ServerSettingsList.Count < 1)
                {
                    WriteToLog("", "Info", "The number of SQL instances found in Servers.Config is smaller than 1. There is no work to be done. Terminating.");
                    // Environment.Exit inside ExitApplication ends the process here, so the loop
                    // below is never reached with an empty list.
                    ExitApplication(2);
                }

                foreach (ServerSettings s in servers.ServerSettingsList)
                {
                    try
                    {
                        DoWork(s);
                    }
                    catch (Exception e)
                    {
                        WriteToLog("", "Error", e);
                    }
                }
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);
                ExitApplication(1);
            }

            // Reached after the loop even when some entries failed, so exit code 0 does not mean
            // every entry succeeded.
            ExitApplication(0);
        }

        /// <summary>
        /// Handles one ServerSettings entry in two phases: generation, which only the first call
        /// performs, and execution of the shared folder's files against this entry's secondary. The
        /// argument is typed Object and cast, so a value of another type throws
        /// InvalidCastException, which the outer catch logs.
        /// </summary>
        private static void DoWork(Object serverSettings)
        {
            try
            {
                ServerSettings s = (ServerSettings)serverSettings;

                string primary_replica_connection_string = string.Empty;
                string secondary_replica_connection_string = string.Empty;

                string message = string.Empty;

                if (is_generate_scripts)
                {
                    // Cleared before any work is done, so a failure during generation is not
                    // retried by the next entry.
                    is_generate_scripts = false;

                    // Only the path is computed here; the folder appears on disk only when a
                    // scripting step has something to write, which the Directory.Exists check
                    // below relies on.
                    script_folder = GetScriptFolderName(s.PrimaryReplica);


                    primary_replica_connection_string = GetConnectionString(s.PrimaryReplica, s.PrimaryReplicaWindowsAuthentication, s.PrimaryReplicaSQLUser, s.PrimaryReplicaSQLPassword);
                    secondary_replica_connection_string = GetConnectionString(s.SecondaryReplica, s.SecondaryReplicaWindowsAuthentication, s.SecondaryReplicaSQLUser, s.SecondaryReplicaSQLPassword);

                    // Runs before Script so that objects defined in the DeploymentScripts folder
                    // exist on the primary before the scripting steps query it.
                    DeploySchema(primary_replica_connection_string, s.PrimaryReplica);
                    // Script returns one summary line per enabled step, and the same text becomes
                    // the mail body.
                    message = Script(primary_replica_connection_string, s.PrimaryReplica,
                        secondary_replica_connection_string, s.SecondaryReplica,
                        script_folder,
                        s.ScriptConfigurations,
                        s.ScriptJobs,
                        s.ScriptJobsToDelete,
                        s.ScriptJobsToExclude,
                        s.ScriptLinkedServers,
                        s.ScriptLogins,
                        s.ScriptOperators,
                        s.ScriptPermissions,
                        s.ScriptWithNoComparassion);
                    // Mail goes out once per run, after generation and before any script is
                    // executed, so it reports what was found rather than what was applied.
                    if (Mail.SendMail)
                        SendMail(message, s.PrimaryReplica, s.SecondaryReplica);
                }

                if (!s.ExecuteScriptFiles)
                {
                    WriteToLog(s.SecondaryReplica, "Info", "The configuration option ExecuteScriptFiles is false. Synchronizaion scripts will not be executed.");
                }
                else
                {
                    // A missing folder means no scripting step wrote a file, since
                    // CreateScriptFolder is only called just before a file is written.
                    if (!Directory.Exists(script_folder))
                    {
                        WriteToLog(s.SecondaryReplica, "Info", "There are no changes to apply. Terminating");
                    }
                    else
                    {
                        // Built again here because on calls after the first the generation block
                        // is skipped and the variable would still be empty.
                        secondary_replica_connection_string = GetConnectionString(s.SecondaryReplica, s.SecondaryReplicaWindowsAuthentication, s.SecondaryReplicaSQLUser, s.SecondaryReplicaSQLPassword);

                        // Files are taken in whatever order Directory.GetFiles returns; the code
                        // does not sort them, so no file can count on another having run first.
                        string[] files = Directory.GetFiles(script_folder, "*.sql");
                        string script = string.Empty;

                        foreach (string f in files)
                        {
                            // Linked-server scripts are written by the generation phase but never
                            // executed here; the test looks at the full path.
                            if (f.Contains("LinkedServers"))
                                continue;

                            string file = Path.GetFileName(f);
                            WriteToLog(s.SecondaryReplica, "Info", string.Format("Executing script file {0}...", file));

                            script = File.ReadAllText(f);

                            // Job files contain GO separators, which T-SQL does not accept. SMO's
                            // ExecuteNonQuery splits the text on GO, and ContinueOnError lets
                            // later batches run after a failing one. The JobsToDelete file name
                            // has no _Jobs_ substring, so that file takes the SplitCommands path
                            // below.
                            if (f.Contains("_Jobs_"))
                            {
                                SqlConnection conn = new SqlConnection(secondary_replica_connection_string);
                                ServerConnection sc = new ServerConnection(conn);
                                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(sc);

                                server.ConnectionContext.ExecuteNonQuery(script, Microsoft.SqlServer.Management.Common.ExecutionTypes.ContinueOnError);
                                sc.Disconnect();

                                continue;
                            }

                            // Other files are split on semicolons outside quotes, brackets and
                            // line comments, and each piece runs as its own command, so a failing
                            // statement loses only itself. For "SELECT 'x;y'; SELECT 2" the pieces
                            // are "SELECT 'x;y'" and " SELECT 2".
                            string[] commands = SplitCommands(script);
                            for (int c = 0; c < commands.Length; c++)
                            {
                                try
                                {
                                    // Pieces of length zero, such as the one after a final
                                    // semicolon with nothing following, are skipped; pieces made
                                    // only of whitespace are not.
                                    if (commands[c].Length > 0)
                                    {
                                        WriteToLog(s.SecondaryReplica, "Info", string.Format("Executing script file {0} command {1}...", file, c));
                                        // Every command uses the secondary's connection string, so
                                        // statements run in master unless they name another
                                        // database.
                                        SqlClient.ExecuteNonQuery(secondary_replica_connection_string, CommandType.Text, commands[c]);
                                        WriteToLog(s.SecondaryReplica, "Info", string.Format("Executing script file {0} command {1} completed", file, c));
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The error is logged without the server name, and the loop
                                    // goes on with the next command.
                                    WriteToLog("", "Error", e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);
            }
        }

        /// <summary>
        /// Lists every replica of the availability groups known to the WindowsCluster primary, with
        /// its current role description, as the first result table; unlike the filtered overload,
        /// errors are logged and then rethrown.
        /// </summary>
        private static DataTable GetAvailabilityGroupServers()
        {
            string connection_string = GetConnectionString(WindowsCluster.PrimaryReplica, WindowsCluster.PrimaryReplicaWindowsAuthentication, WindowsCluster.PrimaryReplicaSQLUser, WindowsCluster.PrimaryReplicaSQLPassword);

            StringBuilder sb = new StringBuilder();
            string sql = string.Empty;

            try
            {
                sb.AppendLine("SET NOCOUNT ON;");
                sb.AppendLine("SELECT");
                sb.AppendLine("     cs.replica_server_name");
                sb.AppendLine("    ,rs.role_desc");
                sb.AppendLine("FROM sys.availability_groups_cluster AS ag ");
                // The cluster-state view supplies replica names and the replica-states view
                // supplies the role, the two joined on replica_id.
                sb.AppendLine("INNER JOIN sys.dm_hadr_availability_replica_cluster_states AS cs ON cs.group_id = ag.group_id");
                sb.AppendLine("INNER JOIN sys.dm_hadr_availability_replica_states AS rs ON rs.replica_id = cs.replica_id;");

                sql = sb.ToString();

                DataSet ds = SqlClient.ExecuteDataset(connection_string, sql);

                return ds.Tables[0];
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);
                throw;
            }
        }

        /// <summary>
        /// Runs a stored procedure by name and returns its first result table, or null after
        /// logging when the call fails, so callers must check for null.
        /// </summary>
        private static DataTable GetDataTable(string connection_string, string command)
        {
            try
            {
                DataSet ds = SqlClient.ExecuteDataset(connection_string, CommandType.StoredProcedure, command);

                return ds.Tables[0];
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);

                return null;
            }
        }

        /// <summary>
        /// Same query as the parameterless overload restricted to one role, such as PRIMARY or
        /// SECONDARY as stored in role_desc; on failure it logs and returns null instead of
        /// rethrowing.
        /// </summary>
        private static DataTable GetAvailabilityGroupServers(string replica_server_role)
        {
            string connection_string = GetConnectionString(WindowsCluster.PrimaryReplica, WindowsCluster.PrimaryReplicaWindowsAuthentication, WindowsCluster.PrimaryReplicaSQLUser, WindowsCluster.PrimaryReplicaSQLPassword);

            StringBuilder sb = new StringBuilder();

            try
            {
                sb.AppendLine("SET NOCOUNT ON;");
                sb.AppendLine("SELECT");
                sb.AppendLine("     cs.replica_server_name");
                sb.AppendLine("    ,rs.role_desc");
                sb.AppendLine("FROM sys.availability_groups_cluster AS ag ");
                sb.AppendLine("INNER JOIN sys.dm_hadr_availability_replica_cluster_states AS cs ON cs.group_id = ag.group_id");
                sb.AppendLine("INNER JOIN sys.dm_hadr_availability_replica_states AS rs ON rs.replica_id = cs.replica_id");
                // The role is embedded as a quoted literal, so EscapeSqlLiteral doubles any single
                // quote in it.
                sb.AppendLine(string.Format("WHERE rs.role_desc = '{0}';", EscapeSqlLiteral(replica_server_role)));

                DataSet ds = SqlClient.ExecuteDataset(connection_string, sb.ToString());

                return ds.Tables[0];
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);

                return null;
            }
        }

        /// <summary>
        /// Runs each enabled scripting step against the primary in a fixed order and joins their
        /// summary strings, each preceded by a newline. The result therefore starts with a newline
        /// and is empty when no step is enabled. A step that fails logs its error and still
        /// contributes its result string.
        /// </summary>
        private static string Script(string primary_replica_connection_string, string primary_replica,
            string secondary_replica_connection_string, string secondary_replica,
            string script_folder,
            bool script_configurations, bool script_jobs, bool script_jobs_to_delete, string script_jobs_to_exclude, bool script_linked_servers,
            bool script_logins, bool script_operators, bool script_permissions, bool script_with_no_comparassion)
        {
            string message = string.Empty;

            if (script_logins)
            {  
                string result = ScriptLogins(primary_replica_connection_string, primary_replica, script_folder);
                message = message + Environment.NewLine + result;
            }

            if (script_permissions)
            {
                string result = ScriptPermissions(primary_replica_connection_string, primary_replica, script_folder, script_with_no_comparassion);
                message = message + Environment.NewLine + result;
            }

            if (script_jobs)
            {
                // This five-argument call resolves to the ScriptJobs overload that reads
                // dbo.get_jobs directly, not the one that fills snapshot tables.
                string result = ScriptJobs(primary_replica_connection_string, primary_replica, script_folder, script_jobs_to_exclude, script_with_no_comparassion);
                message = message + Environment.NewLine + result;
            }

            if (script_jobs_to_delete)
            {
                string result = ScriptJobsToDelete(primary_replica_connection_string, primary_replica, script_folder);
                message = message + Environment.NewLine + result;
            }

            if (script_linked_servers)
            {
                string result = ScriptLinkedServers(primary_replica_connection_string, primary_replica, script_folder);
                message = message + Environment.NewLine + result;
            }

            if (script_configurations)
            {
                string result = ScriptConfigurations(primary_replica_connection_string, primary_replica, script_folder);
                message = message + Environment.NewLine + result;
            }

            if (script_operators)
            {
                string result = ScriptOperators(primary_replica_connection_string, primary_replica, script_folder);
                message = message + Environment.NewLine + result;
            }

            return message;
        }

        /// <summary>
        /// Returns the rows of first that have no row in second equal on every column, matched by
        /// position. Both tables must have the same number of columns with compatible types, or
        /// creating the DataRelation throws. Example: first rows (1,'a') and (2,'b') against a
        /// second row (2,'b') give a table holding only (1,'a'), and duplicate unmatched rows in
        /// first are all kept.
        /// </summary>
        private static DataTable CompareDataTables(DataTable first, DataTable second)
        {
            // Distinct names are needed because the DataSet rejects two tables with the same name;
            // the renaming also changes the names of the caller's tables.
            first.TableName = "FirstTable";
            second.TableName = "SecondTable";

            DataTable table = new DataTable("Difference");
            try
            {
                using (DataSet ds = new DataSet())
                {
                    ds.Tables.AddRange(new DataTable[] { first.Copy(), second.Copy() });
                    DataColumn[] firstcolumns = new DataColumn[ds.Tables[0].Columns.Count];
                    for (int i = 0; i < firstcolumns.Length; i++)
                    {
                        firstcolumns[i] = ds.Tables[0].Columns[i];
                    }


                    DataColumn[] secondcolumns = new DataColumn[ds.Tables[1].Columns.Count];
                    for (int i = 0; i < secondcolumns.Length; i++)
                    {
                        secondcolumns[i] = ds.Tables[1].Columns[i];
                    }

                    // With createConstraints false the relation adds no unique or foreign key
                    // constraints, so duplicate rows in first do not throw.
                    DataRelation r = new DataRelation(string.Empty, firstcolumns, secondcolumns, false);
                    ds.Relations.Add(r);

                    for (int i = 0; i < first.Columns.Count; i++)
                    {
                        // The result takes first's column names and types, matching the copy held
                        // in the DataSet.
                        table.Columns.Add(first.Columns[i].ColumnName, first.Columns[i].DataType);
                    }

                    // BeginLoadData suspends notifications, index maintenance and constraints
                    // while rows are loaded, and EndLoadData restores them.
                    table.BeginLoadData();
                    foreach (DataRow parentrow in ds.Tables[0].Rows)
                    {
                        DataRow[] childrows = parentrow.GetChildRows(r);
                        if (childrows == null || childrows.Length == 0)
                            table.LoadDataRow(parentrow.ItemArray, true);
                    }
                    table.EndLoadData();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return table;
        }

        /// <summary>
        /// Identifies login differences and genereate CREATE and DROP scripts for those logins
        /// </summary>
        /// <param name="primary_replica_connection_string"></param>
        /// <param name="primary_server"></param>
        /// <param name="script_folder"></param>
        /// <returns></returns>
        private static string ScriptLogins(string primary_replica_connection_string, string primary_server, string script_folder)
        {
            // This is the summary line Script collects; it is set to the Found message before the
            // file is written, so a later failure still reports the count.
            string result = string.Empty;

            try
            {
                // dbo.get_logins must return name and action columns; actions other than CREATE
                // and DROP, compared without regard to case, add nothing to the script.
                DataTable logins = SqlClient.ExecuteDataset(primary_replica_connection_string, CommandType.StoredProcedure, "dbo.get_logins").Tables[0];

                int row_count = logins.Rows.Count;
                // With no rows the method returns before creating the folder, writing a file or
                // calling the snapshot procedure.
                if (row_count == 0)
                {
                    WriteToLog(primary_server, "Info", "No login differences found");
                    result = "No login differences found";
                    return result;
                }

                WriteToLog(primary_server, "Info", string.Format("Scripting {0} Logins differences...", row_count.ToString()));

                result = string.Format("Found {0} Logins differences...", row_count.ToString());

                string login = string.Empty;
                string action = string.Empty;
                string command = string.Empty;
                string sql = string.Empty;
                string drop = string.Empty;

                StringBuilder sb = new StringBuilder();

                foreach (DataRow row in logins.Rows)
                {
                    login = row["name"].ToString();
                    action = row["action"].ToString();

                    // The name is escaped in two ways for its two uses: quotes doubled in the
                    // string literal and ] doubled in the bracketed identifier. Example: a login
                    // named a]b'c becomes 'a]b''c' in the literal and [a]]b'c] in the DROP.
                    drop = string.Format("IF EXISTS(SELECT * FROM sys.server_principals WHERE name = '{0}') DROP LOGIN [{1}];", EscapeSqlLiteral(login), login.Replace("]", "]]"));

                    // For CREATE the drop is written before each command script_login returns, so
                    // on the secondary the login is replaced rather than the create failing
                    // because it already exists.
                    if (action.Equals("CREATE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The login name is passed as a literal inside an EXEC text batch, not as
                        // a parameter, hence the escaping.
                        command = string.Format("EXEC master.dbo.script_login @login_name = '{0}';", EscapeSqlLiteral(login));
                        DataTable dt = SqlClient.ExecuteDataset(primary_replica_connection_string, command).Tables[0];
                        foreach (DataRow dr in dt.Rows)
                        {
                            sql = dr["command"].ToString();
                            sb.AppendLine(drop);
                            sb.AppendLine(sql);
                        }
                        continue;
                    }

                    if (action.Equals("DROP", StringComparison.InvariantCultureIgnoreCase))
                        sb.AppendLine(drop);
                }

                // The flag only saves a repeated call; CreateScriptFolder itself skips creation
                // when the folder exists.
                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, primary_server);

                // File names follow server_Kind_timestamp.sql, and DoWork tests the path for
                // markers such as _Jobs_ and LinkedServers to choose how each file is executed.
                // StreamWriter writes UTF-8 without a byte order mark by default.
                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_Logins_{1}.sql", FixServerName(primary_server), TimeStamp())));
                sw.Write(sb.ToString());
                sw.Close();

                WriteToLog(primary_server, "Info", "Scripting Logins completed");

                // The snapshot is recorded only after the file has been written; a failure
                // anywhere above skips it, and the error is logged while the method still returns
                // normally.
                SqlClient.ExecuteNonQuery(primary_replica_connection_string, CommandType.StoredProcedure, "dbo.insert_server_principals_snapshot");
            }
            catch (Exception e)
            {
                WriteToLog(primary_server, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies agent jobs missing in secondary repilica and genereate CREATE scripts for the amissing jobs
        /// </summary>
        /// <param name="primary_replica_connection_string"></param>
        /// <param name="primary_replica"></param>
        /// <param name="script_folder"></param>
        /// <param name="script_jobs_to_exclude"></param>
        /// <returns></returns>
        private static string ScriptJobs(string primary_replica_connection_string, string primary_replica, string script_folder, string script_jobs_to_exclude, bool script_with_no_comparassion)
        {
            // Lists candidate jobs, drops those whose names match an exclusion pattern, scripts
            // the rest through SMO and writes them into a _Jobs_ file that DoWork runs batch by
            // batch through SMO.
            string result = string.Empty;

            try
            {
                DataTable listed_jobs;
                // The procedure name is sent as CommandType.Text; a batch whose first statement is
                // a procedure name runs it without EXEC, which lets the parameter be appended in
                // the same text. The flag only decides whether @all_objects = 0 is passed.
                if (script_with_no_comparassion)
                    listed_jobs = SqlClient.ExecuteDataset(primary_replica_connection_string, CommandType.Text, "dbo.get_jobs").Tables[0];
                else
                    listed_jobs = SqlClient.ExecuteDataset(primary_replica_connection_string, CommandType.Text, "dbo.get_jobs @all_objects = 0").Tables[0];

                // The exclusions are a comma-separated list of regular expressions, trimmed and
                // matched case-insensitively anywhere in the job name unless anchored. Empty
                // entries are left out, so an empty setting excludes no job.
                // A null setting throws, and that is logged.
                IEnumerable<string> patterns = script_jobs_to_exclude.Split(',').Select(job => job.Trim()).Where(pattern => pattern.Length > 0);
                List<String> jobs = new List<string>();
                foreach (DataRow dr in listed_jobs.Rows)
                {
                    string job_name = dr["name"].ToString();

                    // Example: with the setting "Backup, ^sys", a job named NightlyBackup matches
                    // anywhere and is excluded, syspolicy_purge matches the anchored pattern and
                    // is excluded, and MySys is kept. An invalid pattern throws, which ends the
                    // method with an empty result.
                    if (!patterns.Any(pattern => Regex.IsMatch(job_name, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)))
                    {
                        jobs.Add(job_name);
                    }
                }

                int row_count = jobs.Count;
                if (row_count == 0)
                {
                    WriteToLog(primary_replica, "Info", "No jobs differences found");
                    result = "No jobs differences found";
                    return result;
                }

                WriteToLog(primary_replica, "Info", string.Format("Scripting {0} Jobs differences...", row_count.ToString()));

                result = string.Format("Found {0} Jobs differences...", row_count.ToString());

                // The SMO server object reads the primary's Agent jobs over this connection, which
                // sc.Disconnect closes after the file is written.
                SqlConnection conn = new SqlConnection(primary_replica_connection_string);
                ServerConnection sc = new ServerConnection(conn);
                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(sc);

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, primary_replica);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_Jobs_{1}.sql", FixServerName(primary_replica), TimeStamp())));
                StringBuilder sb = new StringBuilder();
                int i = 0;

                foreach (string job in jobs)
                {
                    // Each listed name is compared with every SMO job by an ordinal,
                    // case-sensitive match, so a name that differs from the SMO name only in case
                    // produces no script.
                    foreach (Microsoft.SqlServer.Management.Smo.Agent.Job j in server.JobServer.Jobs)
                    {
                        if (job == j.Name)
                        {
                            // Script can return several strings for one job; the counter i counts
                            // these strings, not jobs, and the header reports that count.
                            foreach (string s in j.Script())
                            {
                                i++;

                                sb.AppendLine("-- " + i.ToString());

                                // The leading GO closes whatever batch came before and the
                                // trailing GO ends this one, so the delete and the job's script
                                // run together in a single batch.
                                sb.AppendLine("GO");
                                sb.AppendLine("");

                                // Deleting a job of the same name first lets the create script
                                // succeed on a secondary where the job already exists;
                                // @delete_unused_schedule = 1 also removes schedules no other job
                                // uses.
                                sb.AppendLine(string.Format("IF EXISTS (SELECT * FROM msdb.dbo.sysjobs j WHERE j.name = N'{0}') EXEC msdb.dbo.sp_delete_job @job_name= N'{0}', @delete_unused_schedule = 1;", EscapeSqlLiteral(j.Name)));

                                sb.AppendLine("");

                                sb.AppendLine(s);

                                sb.AppendLine("GO");
                            }
                        }
                    }
                }

                sw.WriteLine("");
                // The count header is written before the body, which is why the body is built in
                // memory first.
                sw.WriteLine("-- Number of objects scripted: " + i.ToString() + "\r\n\r\n");
                sw.Write(sb.ToString());
                sw.Close();
                sc.Disconnect();

                WriteToLog(primary_replica, "Info", "Scripting Jobs completed");

                SqlClient.ExecuteNonQuery(primary_replica_connection_string, CommandType.StoredProcedure, "dbo.insert_jobs_snapshot");
            }
            catch (Exception e)
            {
                WriteToLog(primary_replica, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies agent jobs missing in secondary repilica and genereate CREATE scripts for the amissing jobs
        /// </summary>
        /// <param name="primary_replica_connection_string"></param>
        /// <param name="primary_replica"></param>
        /// <param name="secondary_replica_connection_string"></param>
        /// <param name="secondary_replica"></param>
        /// <param name="script_folder"></param>
        /// <param name="script_jobs_to_exclude"></param>
        /// <returns></returns>
        private static string ScriptJobs(string primary_replica_connection_string, string primary_replica, string secondary_replica_connection_string, string secondary_replica, string script_folder, string script_jobs_to_exclude)
        {
            // Variant that first refreshes two snapshot tables on the primary, one from each
            // replica's job list, then scripts jobs like the other overload. It separates job
            // scripts with semicolons instead of GO and records no jobs snapshot.
            string result = string.Empty;

            try
            {
                //Snapshot secondary replica
                DataTable secondary_snapshot = SqlClient.ExecuteDataset(secondary_replica_connection_string, CommandType.Text, "dbo.get_jobs_for_snapshot @is_primary = 0").Tables[0];

                string destination_table = "jobs_snapshot_secondary";
                // TRUNCATE runs just before WriteToServer, so the table holds only this run's
                // rows.
                string command = string.Format("TRUNCATE TABLE {0}", destination_table);

                using (SqlBulkCopy bulkcopy = new SqlBulkCopy(primary_replica_connection_string))
                {
                    foreach (DataColumn col in secondary_snapshot.Columns)
                    {
                        // Columns are mapped by name, so column order may differ between the
                        // result and the table, but every mapped name must exist in the
                        // destination table or WriteToServer throws.
                        bulkcopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    }
                    bulkcopy.DestinationTableName = destination_table;
                    SqlClient.ExecuteNonQuery(primary_replica_connection_string, CommandType.Text, command);

                    // The secondary's rows travel to the primary through this in-memory DataTable.
                    bulkcopy.WriteToServer(secondary_snapshot);
                }

                //Snapshot primary replica
                DataTable primary_snapshot = SqlClient.ExecuteDataset(primary_replica_connection_string, CommandType.Text, "dbo.get_jobs_for_snapshot @is_primary = 1").Tables[0];

                destination_table = "jobs_snapshot_primary";
                command = string.Format("TRUNCATE TABLE {0}", destination_table);

                using (SqlBulkCopy bulkcopy = new SqlBulkCopy(primary_replica_connection_string))
                {
                    foreach (DataColumn col in secondary_snapshot.Columns)
                    {
                        bulkcopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    }
                    bulkcopy.DestinationTableName = destination_table;
                    SqlClient.ExecuteNonQuery(primary_replica_connection_string, CommandType.Text, command);

                    bulkcopy.WriteToServer(primary_snapshot);
                }

                DataTable listed_jobs = SqlClient.ExecuteDataset(primary_replica_connection_string, CommandType.Text, "dbo.get_jobs").Tables[0];

                // Empty entries are not removed here, and Regex.IsMatch with an empty pattern
                // matches any name, so an empty setting or a trailing comma excludes every job and
                // the method reports no differences.
                IEnumerable<string> patterns = script_jobs_to_exclude.Split(',').Select(job => job.Trim());
                List<String> jobs = new List<string>();
                foreach (DataRow dr in listed_jobs.Rows)
                {
                    string job_name = dr["name"].ToString();

                    if (!patterns.Any(pattern => Regex.IsMatch(job_name, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)))
                    {
                        jobs.Add(job_name);
                    }
                }

                int row_count = jobs.Count;
                if (row_count == 0)
                {
                    WriteToLog(primary_replica, "Info", "No jobs differences found");
                    result = "No jobs differences found";
                    return result;
                }

                WriteToLog(primary_replica, "Info", string.Format("Scripting {0} Jobs differences...", row_count.ToString()));

                result = string.Format("Found {0} Jobs differences...", row_count.ToString());

                SqlConnection conn = new SqlConnection(primary_replica_connection_string);
                ServerConnection sc = new ServerConnection(conn);
                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(sc);

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, primary_replica);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_Jobs_{1}.sql", FixServerName(primary_replica), TimeStamp())));
                StringBuilder sb = new StringBuilder();
                int i = 0;

                foreach (string job in jobs)
                {
                    foreach (Microsoft.SqlServer.Management.Smo.Agent.Job j in server.JobServer.Jobs)
                    {
                        if (job == j.Name)
                        {
                            foreach (string s in j.Script())
                            {
                                i++;

                                sb.AppendLine("-- " + i.ToString());
                                sb.AppendLine(string.Format("IF EXISTS (SELECT * FROM msdb.dbo.sysjobs j WHERE j.name = N'{0}') EXEC msdb.dbo.sp_delete_job @job_name= N'{0}', @delete_unused_schedule = 1;", EscapeSqlLiteral(j.Name)));
                                sb.AppendLine("");
                                sb.AppendLine(s);
                                // The semicolon is appended right after the script's line break
                                // and no GO is written, so batch boundaries differ from the other
                                // overload's output.
                                sb.Append(";");
                            }
                        }
                    }
                }

                sw.WriteLine("");
                sw.WriteLine("-- Number of objects scripted: " + i.ToString() + "\r\n\r\n");
                sw.Write(sb.ToString());
                sw.Close();
                sc.Disconnect();

                WriteToLog(primary_replica, "Info", "Scripting Jobs completed");
            }
            catch (Exception e)
            {
                WriteToLog(primary_replica, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies agent jobs to be deleted from the server and genereate sp_delete_job scripts to remove it from the server
        /// </summary>
        /// <param name="connection_string"></param>
        /// <param name="server"></param>
        /// <param name="script_folder"></param>
        /// <returns></returns>
        private static string ScriptJobsToDelete(string connection_string, string server, string script_folder)
        {
            // Writes one sp_delete_job call per row of dbo.get_jobs_to_delete into a
            // _JobsToDelete_ file, which DoWork splits on semicolons since its name lacks _Jobs_.
            // No snapshot procedure is called afterwards.
            string result = string.Empty;

            try
            {
                DataTable dt = SqlClient.ExecuteDataset(connection_string, CommandType.StoredProcedure, "dbo.get_jobs_to_delete").Tables[0];

                int row_count = dt.Rows.Count;
                if (row_count == 0)
                {
                    WriteToLog(server, "Info", "No jobs to delete found");
                    result = "No jobs to delete found";
                    return result;
                }

                WriteToLog(server, "Info", string.Format("Deleting {0} Jobs differences...", row_count.ToString()));

                result = string.Format("Found {0} Jobs to delete...", row_count.ToString());

                SqlConnection conn = new SqlConnection(connection_string);
                ServerConnection sc = new ServerConnection(conn);
                Microsoft.SqlServer.Management.Smo.Server svr = new Microsoft.SqlServer.Management.Smo.Server(sc);

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, server);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_JobsToDelete_{1}.sql", FixServerName(server), TimeStamp())));
                StringBuilder sb = new StringBuilder();
                int i = 0;
                string job_name = string.Empty;

                foreach (DataRow row in dt.Rows)
                {
                    job_name = row["name"].ToString();

                    i++;

                    sb.AppendLine("-- " + i.ToString());
                    // The name sits in an N'' literal, so only single quotes need doubling, and
                    // the closing semicolon becomes the split point. Example: a job named O's
                    // Backup is written as N'O''s Backup'.
                    sb.AppendLine(string.Format("EXEC msdb.dbo.sp_delete_job @job_name=N'{0}', @delete_unused_schedule=1;", EscapeSqlLiteral(job_name)));
                    sb.AppendLine("");
                }


                sw.WriteLine("");
                sw.WriteLine("-- Number of objects scripted: " + i.ToString() + "\r\n\r\n");
                sw.Write(sb.ToString());
                sw.Close();

                WriteToLog(server, "Info", "Scripting Jobs completed");
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies permissions missing in secondary repilica and genereate GRANT scripts for the amissing permissions
        /// </summary>
        /// <param name="connection_string"></param>
        /// <param name="server"></param>
        /// <param name="script_folder"></param>
        /// <param name="script_with_no_comparassion"></param>
        /// <returns></returns>
        private static string ScriptPermissions(string connection_string, string server, string script_folder, bool script_with_no_comparassion)
        {
            // Writes each SQLStmt value returned by dbo.get_permissions on its own line, taken as
            // given; DoWork later splits them on semicolons outside quotes and brackets.
            string result = string.Empty;

            try
            {
                DataTable dt;
                // As with jobs, the flag only decides whether @all_objects = 0 is passed to the
                // procedure.
                if (script_with_no_comparassion)
                    dt = SqlClient.ExecuteDataset(connection_string, CommandType.Text, "dbo.get_permissions").Tables[0];
                else
                    dt = SqlClient.ExecuteDataset(connection_string, CommandType.Text, "dbo.get_permissions @all_objects = 0").Tables[0];


                int row_count = dt.Rows.Count;
                if (row_count == 0)
                {
                    WriteToLog(server, "Info", "No permissions differences found");
                    result = "No permissions differences found";
                    return result;
                }

                WriteToLog(server, "Info", string.Format("Scripting {0} permissions differences...", row_count.ToString()));

                result = string.Format("Found {0} permissions differences...", row_count.ToString());

                StringBuilder sb = new StringBuilder();
                string sql = string.Empty;
                foreach (DataRow dr in dt.Rows)
                {
                    sql = dr["SQLStmt"].ToString();

                    sb.AppendLine(sql);
                }

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, server);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_Permissions_{1}.sql", FixServerName(server), TimeStamp())));
                sw.Write(sb.ToString());
                sw.Close();

                WriteToLog(server, "Info", "Scripting permissions completed");

                SqlClient.ExecuteNonQuery(connection_string, CommandType.StoredProcedure, "dbo.insert_permissions_snapshot");
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies configuratuions not proper configured in secondary repilica and genereate sp_configure scripts for those configurations
        /// </summary>
        /// <param name="connection_string"></param>
        /// <param name="server"></param>
        /// <param name="script_folder"></param>
        /// <returns></returns>
        private static string ScriptConfigurations(string connection_string, string server, string script_folder)
        {
            // Turns each returned name and value_in_use pair into an sp_configure call followed by
            // RECONFIGURE WITH OVERRIDE.
            string result = string.Empty;

            try
            {
                DataTable dt = SqlClient.ExecuteDataset(connection_string, CommandType.StoredProcedure, "dbo.get_configurations").Tables[0];

                int row_count = dt.Rows.Count;
                if (row_count == 0)
                {
                    WriteToLog(server, "Info", "No server level configurations differences found");
                    result = "No server level configurations differences found";
                    return result;
                }

                WriteToLog(server, "Info", string.Format("Scripting {0} server level configuration differences...", row_count.ToString()));

                result = string.Format("Found {0} server level configuration differences...", row_count.ToString());

                StringBuilder sb = new StringBuilder();
                string configuration_name = string.Empty;
                string value_in_use = string.Empty;
                foreach (DataRow dr in dt.Rows)
                {
                    configuration_name = dr["name"].ToString();
                    value_in_use = dr["value_in_use"].ToString();

                    // The value is inserted unquoted, so it must render as a number. Example: name
                    // max degree of parallelism with value 4 gives EXEC sys.sp_configure 'max
                    // degree of parallelism', 4; RECONFIGURE WITH OVERRIDE; which DoWork runs as
                    // two commands.
                    sb.AppendLine(string.Format("EXEC sys.sp_configure '{0}', {1}; RECONFIGURE WITH OVERRIDE;", EscapeSqlLiteral(configuration_name), value_in_use));
                }

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, server);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_Configurations_{1}.sql", FixServerName(server), TimeStamp())));
                sw.Write(sb.ToString());
                sw.Close();

                WriteToLog(server, "Info", "Scripting server level configurations completed");

                SqlClient.ExecuteNonQuery(connection_string, CommandType.StoredProcedure, "dbo.insert_configurations_snapshot");
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies SQL linked servers in primary replica not found in the secondary replica and generate SMO scripts for those linked servers
        /// </summary>
        /// <param name="connection_string"></param>
        /// <param name="server"></param>
        /// <param name="script_folder"></param>
        /// <returns></returns>
        private static string ScriptLinkedServers(string connection_string, string server, string script_folder)
        {
            // Scripts each linked server named by dbo.get_linked_servers through SMO into a
            // LinkedServers file; DoWork skips such files, so this program never runs these
            // scripts.
            string result = string.Empty;

            try
            {
                DataTable dt = SqlClient.ExecuteDataset(connection_string, CommandType.StoredProcedure, "dbo.get_linked_servers").Tables[0];

                int row_count = dt.Rows.Count;
                if (row_count == 0)
                {
                    WriteToLog(server, "Info", "No linked servers differences found");
                    result = "No linked servers differences found";
                    return result;
                }

                WriteToLog(server, "Info", string.Format("Scripting {0} linked servers differences...", row_count.ToString()));

                result = string.Format("Found {0} server linked servers differences...", row_count.ToString());

                SqlConnection conn = new SqlConnection(connection_string);
                ServerConnection sc = new ServerConnection(conn);
                Microsoft.SqlServer.Management.Smo.Server svr = new Microsoft.SqlServer.Management.Smo.Server(sc);

                StringBuilder sb = new StringBuilder();
                int i = 0;
                string linked_server_name = string.Empty;
                foreach (DataRow dr in dt.Rows)
                {
                    linked_server_name = dr["name"].ToString();

                    foreach (Microsoft.SqlServer.Management.Smo.LinkedServer ls in svr.LinkedServers)
                    {
                        // Names are matched ordinally and case-sensitively against SMO's
                        // collection.
                        if (linked_server_name == ls.Name)
                        {
                            foreach (string s in ls.Script())
                            {
                                // Script can return several strings per linked server, and the
                                // counter advances only on the string holding sp_addlinkedserver,
                                // so the header counts linked servers rather than strings.
                                if (s.Contains("sp_addlinkedserver"))
                                {
                                    i++;

                                    sb.AppendLine("-- " + i.ToString());
                                }

                                sb.AppendLine(s);
                                // The semicolon goes right after the script's line break, followed
                                // by two blank lines.
                                sb.Append(";");
                                sb.AppendLine("");
                                sb.AppendLine("");
                            }

                        }
                    }
                }

                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, server);

                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_LinkedServers_{1}.sql", FixServerName(server), TimeStamp())));

                sw.WriteLine("");
                sw.WriteLine("-- Number of objects scripted: " + i.ToString() + "\r\n\r\n");
                sw.Write(sb.ToString());
                sw.Close();
                sc.Disconnect();

                WriteToLog(server, "Info", "Scripting linked servers completed");
                SqlClient.ExecuteNonQuery(connection_string, CommandType.StoredProcedure, "dbo.insert_linked_servers_snapshot");

            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Identifies operators in primary replica not found in the secondary replica and generate SMO scripts for those operators
        /// </summary>
        /// <param name="connection_string"></param>
        /// <param name="server"></param>
        /// <param name="script_folder"></param>
        /// <returns></returns>
        private static string ScriptOperators(string connection_string, string server, string script_folder)
        {
            // Scripts each operator from dbo.get_operators: ALTER rows become an
            // sp_update_operator call built from msdb.dbo.sysoperators, and CREATE rows use SMO's
            // Script output. Each row has its own try block, so a failing operator is logged and
            // skipped while the rest are still written.
            string result = string.Empty;

            StringBuilder sb = new StringBuilder();

            try
            {
                DataTable dt = SqlClient.ExecuteDataset(connection_string, CommandType.StoredProcedure, "dbo.get_operators").Tables[0];

                int row_count = dt.Rows.Count;
                if (row_count == 0)
                {
                    WriteToLog(server, "Info", "No operators differences found");
                    result = "No operators differences found";
                    return result;
                }

                WriteToLog(server, "Info", string.Format("Scripting {0} operators differences...", row_count));

                result = string.Format("Found {0} operators differences...", row_count.ToString());

                SqlConnection conn = new SqlConnection(connection_string);
                ServerConnection sc = new ServerConnection(conn);
                Microsoft.SqlServer.Management.Smo.Server svr = new Microsoft.SqlServer.Management.Smo.Server(sc);

                int i = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        string operator_name = dr["name"].ToString();
                        string action = dr["action"].ToString();

                        // The SMO indexer yields null when no operator has that name, and that row
                        // is logged and skipped.
                        Microsoft.SqlServer.Management.Smo.Agent.Operator op = svr.JobServer.Operators[operator_name];
                        if (op == null)
                        {
                            WriteToLog(server, "Error", string.Format("Operator '{0}' not found", operator_name));
                            continue;
                        }
                        if (op.Name.Equals(operator_name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (action.Equals("ALTER", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The row is read directly from msdb so that every argument of
                                // sp_update_operator can be filled; exactly one row is required.
                                DataTable dt2 = SqlClient.ExecuteDataset(connection_string, CommandType.Text, string.Format("SELECT id, name,enabled,email_address,last_email_date,last_email_time,pager_address,last_pager_date,last_pager_time,weekday_pager_start_time,weekday_pager_end_time,saturday_pager_start_time,saturday_pager_end_time,sunday_pager_start_time,sunday_pager_end_time,pager_days,netsend_address,last_netsend_date,last_netsend_time,category_id FROM msdb.dbo.sysoperators WHERE name = '{0}' ", EscapeSqlLiteral(operator_name))).Tables[0];
                                if (dt2.Rows.Count != 1)
                                {
                                    WriteToLog(server, "Error", string.Format("The number of rows '{1}' returnd for Operator '{0}' is different than 1 ", operator_name, dt2.Rows.Count));
                                    continue;
                                }

                                string name = dt2.Rows[0]["name"].ToString();
                                // Convert.ToInt32 throws on a NULL column, which the per-row catch
                                // logs before moving to the next operator.
                                int enabled = Convert.ToInt32(dt2.Rows[0]["enabled"]);
                                string email_address = dt2.Rows[0]["email_address"].ToString();
                                string pager_address = dt2.Rows[0]["pager_address"].ToString();
                                int weekday_pager_start_time = Convert.ToInt32(dt2.Rows[0]["weekday_pager_start_time"]);
                                int weekday_pager_end_time = Convert.ToInt32(dt2.Rows[0]["weekday_pager_end_time"]);
                                int saturday_pager_start_time = Convert.ToInt32(dt2.Rows[0]["saturday_pager_start_time"]);
                                int saturday_pager_end_time = Convert.ToInt32(dt2.Rows[0]["saturday_pager_end_time"]);
                                int sunday_pager_start_time = Convert.ToInt32(dt2.Rows[0]["sunday_pager_start_time"]);
                                int sunday_pager_end_time = Convert.ToInt32(dt2.Rows[0]["sunday_pager_end_time"]);
                                int pager_days = Convert.ToInt32(dt2.Rows[0]["pager_days"]);
                                string netsend_address = dt2.Rows[0]["netsend_address"].ToString();



                                StringBuilder sb2 = new StringBuilder();

                                // Every listed setting is passed explicitly, so the target
                                // operator takes the primary's values for all of them; @new_name
                                // gets the name read back from the same row.
                                sb2.AppendLine("EXEC msdb.dbo.sp_update_operator");
                                sb2.AppendLine(string.Format("   @name = '{0}'", EscapeSqlLiteral(operator_name)));
                                sb2.AppendLine(string.Format("  ,@new_name = '{0}'", EscapeSqlLiteral(name)));
                                sb2.AppendLine(string.Format("  ,@enabled = {0}", enabled));
                                sb2.AppendLine(string.Format("  ,@email_address = '{0}'", EscapeSqlLiteral(email_address)));
                                sb2.AppendLine(string.Format("  ,@pager_address = '{0}'", EscapeSqlLiteral(pager_address)));
                                sb2.AppendLine(string.Format("  ,@weekday_pager_start_time = {0}", weekday_pager_start_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@weekday_pager_end_time = {0}", weekday_pager_end_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@saturday_pager_start_time = {0}", saturday_pager_start_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@saturday_pager_end_time = {0}", saturday_pager_end_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@sunday_pager_start_time = {0}", sunday_pager_start_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@sunday_pager_end_time = {0}", sunday_pager_end_time.ToString()));
                                sb2.AppendLine(string.Format("  ,@pager_days = {0}", pager_days.ToString()));
                                sb2.AppendLine(string.Format("  ,@netsend_address = '{0}';", EscapeSqlLiteral(netsend_address)));

                                i++;

                                sb.AppendLine("-- " + i.ToString());
                                sb.AppendLine(sb2.ToString());
                            }

                            if (action.Equals("CREATE", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Each string SMO returns gets its own counter line and a trailing
                                // semicolon, the point where DoWork's split separates them.
                                foreach (string s in op.Script())
                                {
                                    i++;

                                    sb.AppendLine("-- " + i.ToString());
                                    sb.AppendLine(s + ";");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        WriteToLog(server, "Error", e);
                    }
                }

                // Reached even when every row failed, so an operators file holding only the count
                // header can still be written.
                if (!is_script_folder_exists)
                    CreateScriptFolder(script_folder, server);

                // The name has a lowercase kind marker; DoWork's path tests look only for
                // LinkedServers and _Jobs_, so this file is split on semicolons.
                StreamWriter sw = new StreamWriter(Path.Combine(script_folder, string.Format("{0}_operators_{1}.sql", FixServerName(server), TimeStamp())));

                sw.WriteLine("");
                sw.WriteLine("-- Number of objects scripted: " + i.ToString() + "\r\n\r\n");
                sw.Write(sb.ToString());
                sw.Close();
                sc.Disconnect();

                WriteToLog(server, "Info", "Scripting operators completed");

                SqlClient.ExecuteNonQuery(connection_string, CommandType.StoredProcedure, "dbo.insert_operators_snapshot");
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e);
            }

            return result;
        }

        /// <summary>
        /// Installs each object from the DeploymentScripts folder beside the executable that the
        /// server lacks, judged by file name. Example: my_proc.sql is run only when
        /// master.dbo.is_object_exists reports no object named my_proc. A file's whole text is sent
        /// as one batch, so it cannot contain GO; a failing file is logged with its path and the
        /// rest still deploy.
        /// </summary>
        private static void DeploySchema(string connection_string, string server)
        {
            try
            {
                // is_object_exists has to exist before the loop below calls it, so it is created
                // first.
                DeployProcedure(connection_string, server);

                // A missing folder makes GetFiles throw, which the outer catch logs, and then
                // nothing is deployed.
                string[] files = Directory.GetFiles(Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "DeploymentScripts"), "*.sql");

                string script = string.Empty;
                string sql = string.Empty;
                string filename = string.Empty;
                foreach (string f in files)
                {
                    try
                    {
                        filename = Path.GetFileNameWithoutExtension(f);
                        sql = string.Format("EXEC master.dbo.is_object_exists @name = '{0}'", EscapeSqlLiteral(filename));
                        // The lookup matches sys.objects by name alone, in any schema of master,
                        // and Convert.ToBoolean reads the procedure's 1 or 0.
                        if (!Convert.ToBoolean(SqlClient.ExecuteScalar(connection_string, CommandType.Text,sql)))
                        {
                            script = File.ReadAllText(f);
                            SqlClient.ExecuteNonQuery(connection_string, CommandType.Text, script);
                            WriteToLog(server, "Info", string.Format("Deploying missing object from file {0}{1}", filename, ".sql"));
                        }
                    }
                    catch (Exception e)
                    {
                        WriteToLog(server, "Error", f, e);
                    }
                }
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e);
            }
        }

        /// <summary>
        /// Creates dbo.is_object_exists in master, the connection's initial catalog, when
        /// sys.procedures has no dbo procedure of that name; the procedure selects 1 when
        /// sys.objects holds any object with the given name and 0 otherwise.
        /// </summary>
        private static void DeployProcedure(string connection_string, string server)
        {
            try
            {
                string sql = string.Empty;

                sql = "IF EXISTS (SELECT * FROM sys.procedures AS p WHERE p.name = N'is_object_exists' AND SCHEMA_NAME(p.schema_id) = N'dbo') SELECT 1 ELSE SELECT 0;";

                if (!Convert.ToBoolean(SqlClient.ExecuteScalar(connection_string, CommandType.Text, sql)))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("CREATE PROCEDURE dbo.is_object_exists (@name sysname)");
                    sb.AppendLine("-- Check if an object esist and return true or false ");
                    sb.AppendLine("AS ");
                    sb.AppendLine("SET NOCOUNT ON; ");
                    sb.AppendLine("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");
                    sb.AppendLine("");
                    sb.AppendLine("");
                    sb.AppendLine("IF EXISTS(");
                    sb.AppendLine("SELECT * FROM sys.objects where name = @name) ");
                    sb.AppendLine("SELECT 1; ELSE  SELECT 0;");

                    sql = sb.ToString();

                    // ExecuteScalar only serves to run the CREATE, which returns no rows; CREATE
                    // PROCEDURE must open its batch, and the text sent here begins with it.
                    SqlClient.ExecuteScalar(connection_string, CommandType.Text, sql);
                }
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e.ToString());
            }
        }

        /// <summary>
        /// Sends the summary built by Script over SMTP, with host, port, SSL flag, sender and
        /// recipients taken from Mail. Failures are logged under the host name and not rethrown, so
        /// mail trouble does not stop script execution.
        /// </summary>
        private static void SendMail(string message, string primary_replica, string secondary_replica)
        {
            string host = Mail.Host;

            try
            {

                string TO = Mail.ToList;
                string FROM = Mail.From;
                string SUBJECT = "AlwaysOnSyncronizer Execution Summary Report";
                string BODY = @"This is a summary report for the synchronization of Primary Replica " + primary_replica + " to Secondary Replica " + secondary_replica + " " + Environment.NewLine + message;


                // The to argument of this MailMessage constructor can be a comma-separated list of
                // addresses.
                MailMessage msg = new MailMessage(FROM, TO, SUBJECT, BODY);
                SmtpClient client = new SmtpClient();

                client.Port = Mail.Port;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.EnableSsl = Mail.EnableSsl;
                client.Host = host;

                client.Send(msg);
            }
            catch (Exception e)
            {
                WriteToLog(host, "Error", e);
            }
        }

        /// <summary>
        /// Builds the folder path from PathToLocateSQLScriptFiles, the fixed server name and a
        /// timestamp without creating it. Example: server SQL01\INST1 gives
        /// root\SQL01$INST1\yyyyMMddHHmmss. On an exception it logs and returns whatever path was
        /// built so far, possibly empty.
        /// </summary>
        private static string GetScriptFolderName(string server)
        {
            string folder_name = string.Empty;
            try
            {
                folder_name = Path.Combine(ExecutionOptions.PathToLocateSQLScriptFiles, FixServerName(server));
                folder_name = Path.Combine(folder_name, TimeStamp());

                return folder_name;
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e);

                return folder_name;
            }
        }

        /// <summary>
        /// Creates the output folder on first need and sets is_script_folder_exists only when it
        /// made the folder; a failure ends the whole process with exit code 3.
        /// </summary>
        private static void CreateScriptFolder(string path, string server)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);

                    is_script_folder_exists = true;
                }
            }
            catch (Exception e)
            {
                WriteToLog(server, "Error", e);
                ExitApplication(3);
            }
        }

        /// <summary>
        /// Turns a server name into a path segment and file-name prefix by trimming it, replacing
        /// the instance backslash with $ and dropping brackets. Example: " [SQL01\INST1] " becomes
        /// SQL01$INST1. A null name throws.
        /// </summary>
        private static string FixServerName(string server)
        {
            string server_name = server.Trim();

            if (server_name.Contains("\\"))
            {
                server_name = server_name.Replace("\\", "$");
            }

            server_name = server_name.Replace("[", string.Empty);
            server_name = server_name.Replace("]", string.Empty);

            return server_name;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted T-SQL literal, leaving every
        /// other character alone. Example: it's becomes it''s. Null comes back as null, which
        /// string.Format renders as an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            if (value == null)
                return value;

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Splits a script at semicolons outside single-quoted strings, bracketed identifiers,
        /// double-quoted identifiers and -- line comments, dropping the semicolons and keeping the
        /// text between them, whitespace included. The last piece is always added, so "A;B;" gives
        /// A, B and an empty string. Block comments are not recognised.
        /// </summary>
        private static string[] SplitCommands(string script)
        {
            List<string> commands = new List<string>();
            StringBuilder current = new StringBuilder();
            // Holds the character that ends the current quoted region or comment, or \0 while
            // outside one.
            char close = '\0';
            // Last character seen outside any region, used to spot the second dash of --.
            char previous = '\0';

            foreach (char ch in script)
            {
                if (close == '\0')
                {
                    if (ch == ';')
                    {
                        commands.Add(current.ToString());
                        current.Length = 0;
                        previous = '\0';
                        continue;
                    }

                    // Doubled quotes need no special case: in 'it''s' the second quote closes the
                    // string and the third opens it again, so the scan still ends outside. A ]]
                    // inside brackets likewise leaves the scan outside once the closing ] is read.
                    if (ch == '\'')
                        close = '\'';
                    else if (ch == '[')
                        close = ']';
                    else if (ch == '"')
                        close = '"';
                    else if (ch == '-' && previous == '-')
                        close = '\n';
                }
                else if (ch == close)
                {
                    close = '\0';
                }

                current.Append(ch);
                // Both outside cases give ch, so previous is the current character while outside
                // any region and \0 inside one, including right after -- opens a comment.
                previous = (close == '\0' && ch == '-' && previous != '-') ? ch : (close == '\0' ? ch : '\0');
            }

            // Adds the text after the last semicolon, even when it is empty.
            commands.Add(current.ToString());
            return commands.ToArray();
        }

        /// <summary>
        /// Returns local time as yyyyMMddHHmmss by taking the invariant sortable pattern and
        /// removing its dashes, colons and T. Each call reads the clock again, so a folder and its
        /// files can carry different seconds, and two files of one kind written in the same second
        /// would share a name.
        /// </summary>
        private static String TimeStamp()
        {
            DateTimeFormatInfo dfi = new DateTimeFormatInfo();
            String timestamp = System.DateTime.Now.ToString(dfi.SortableDateTimePattern);
            timestamp = timestamp.Replace("-", string.Empty);
            timestamp = timestamp.Replace(":", string.Empty);
            timestamp = timestamp.Replace("T", string.Empty);

            return timestamp;
        }

        /// <summary>
        /// Builds a connection string to master on the given server, with the product name as
        /// Application Name and Encrypt=False. SQL authentication puts the user and password into
        /// the string, while Windows authentication uses SSPI. Values are inserted as given,
        /// without quoting.
        /// </summary>
        private static string GetConnectionString(string server, bool windows_authentication, string sql_user, string sql_password)
        {
            string connection_string = string.Empty;


            try
            {
                if (!windows_authentication)
                {
                    //Sql authentication
                    connection_string = string.Format("data source={0}; initial catalog=master; Application Name={3}; User ID={1};Password={2}; persist security info=False; Encrypt=False;", server, sql_user, sql_password, application_name);
                }
                else
                {
                    //Windows authentication
                    connection_string = string.Format("data source={0}; initial catalog=master; Application Name={1}; integrated security=SSPI; persist security info=False; Encrypt=False;", server, application_name);
                }
            }
            catch (Exception e)
            {
                WriteToLog("", "Error", e);
            }

            return connection_string;
        }

        /// <summary>
        /// Sets the console title to the product name and, only in an interactive session, sizes
        /// the window and enlarges the buffer to 999 lines.
        /// </summary>
        private static void SetConsole()
        {
            Console.Title = application_name;
            if (Environment.UserInteractive)
            {
                Console.WindowHeight = 45;
                Console.WindowWidth = 120;
                Console.BufferHeight = 999;
            }
        }

        /// <summary>
        /// Writes one line through log4net at the level named by severity, matched exactly and
        /// case-sensitively; any other severity writes nothing. Only Error lines carry the calling
        /// method's name, so Info and Debug lines have two spaces there. Example: ("SQL01", "Info",
        /// "done") logs "SQL01  done".
        /// </summary>
        public static void WriteToLog(string server, string severity, string message)
        {
            string method_name = string.Empty;

            if (severity == "Error")
            {
                // Frame 0 is this method, so frame 1 is whichever method called WriteToLog.
                method_name = new StackTrace().GetFrame(1).GetMethod().Name.Trim();
                log.Error(server + " " + method_name + " - " + message);
            }

            if (severity == "Info")
                log.Info(server + " " + method_name + " " + message);

            if (severity == "Debug")
                log.Debug(server + " " + method_name + " " + message);

        }

        /// <summary>
        /// Same as the string overload but logs the exception's ToString, which includes its type,
        /// message and stack trace.
        /// </summary>
        public static void WriteToLog(string server, string severity, Exception e)
        {
            string method_name = string.Empty;

            if (severity == "Error")
            {
                method_name = new StackTrace().GetFrame(1).GetMethod().Name.Trim();
                log.Error(server + " " + method_name + " - " + e.ToString());
            }

            if (severity == "Info")
                log.Info(server + " " + method_name + " " + e.ToString());

            if (severity == "Debug")
                log.Debug(server + " " + method_name + " " + e.ToString());

        }

        /// <summary>
        /// Puts a file name between the method name and the exception text; DeploySchema passes the
        /// path of the deployment file that failed.
        /// </summary>
        public static void WriteToLog(string server, string severity, string file_name, Exception e)
        {
            string method_name = string.Empty;

            if (severity == "Error")
            {
                method_name = new StackTrace().GetFrame(1).GetMethod().Name.Trim();
                log.Error(server + " " + method_name + " " + file_name + " - " + e.ToString());
            }

            if (severity == "Info")
                log.Info(server + " " + method_name + " " + file_name + " " + e.ToString());

            if (severity == "Debug")
                log.Debug(server + " " + method_name + " " + file_name + " " + e.ToString());

        }

        private static string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Ends the process with the given code, first waiting for console input in an interactive
        /// session so the window stays open. Environment.Exit does not return, so no statement
        /// after a call to this method runs.
        /// </summary>
        private static void ExitApplication(int exit_code)
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Press any key to exit...");
                Console.Read();
            }

            Environment.Exit(exit_code);
        }
    }
}
