/*
 * Holds program settings in two forms. Static classes keep one process-wide set of cluster,
 * execution, script-generation and mail options. A ServerSettings list is read from and written to
 * an XML file named Servers.config in the current working directory. The list lives in one static
 * field: Instance loads it from the file on first access, Load replaces it wholesale, and Save
 * writes back whatever it currently holds.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace AlwaysOnSyncronizer
{
    /// <summary>
    /// Values are static, so every caller reads and changes the same single set; they start as
    /// null, false or zero until something assigns them.
    /// </summary>
    public static class WindowsCluster
    {
        public static string PrimaryReplica { get; set; }
        public static bool PrimaryReplicaWindowsAuthentication { get; set; }
        public static string PrimaryReplicaSQLUser { get; set; }
        public static string PrimaryReplicaSQLPassword { get; set; }
    }

    public static class ExecutionOptions
    {
        public static string PathToLocateSQLScriptFiles { get; set; }
        public static bool ExecuteScriptFiles { get; set; }
    }

    public static class ScriptFilesOptions
    {
        //Options to generate files
        public static bool ScriptLogins { get; set; }
        public static bool ScriptJobs { get; set; }
        public static bool ScriptJobsToDelete { get; set; }
        public static string ScriptJobsToExclude { get; set; }
        public static bool ScriptLinkedServers { get; set; }
        public static bool ScriptPermissions { get; set; }
        public static bool ScriptConfigurations { get; set; }
        public static bool ScriptOperators { get; set; }
    }

    public static class Mail
    {
        public static bool SendMail { get; set; }
        public static string Host { get; set; }
        public static int Port { get; set; }
        public static bool EnableSsl { get; set; }
        public static string ToList { get; set; }
        public static string From { get; set; }
    }

    [System.Serializable]
    public class ServerSettings
    {
        /// <summary>
        /// Shared list behind Instance; it stays null until Load runs, either directly or through
        /// the first read of Instance.
        /// </summary>
        static List<ServerSettings> _instance;
        private ServerSettings() { }

        /// <summary>
        /// Serializes the whole current list into Servers.config, replacing the file's previous
        /// content.
        /// </summary>
        public static void Save()
        {
            XmlSerializer writer = new XmlSerializer(typeof(List<ServerSettings>));
            using (TextWriter file = new StreamWriter(@"Servers.config"))
            {
                writer.Serialize(file, _instance);
                file.Close();
            }
        }

        /// <summary>
        /// Replaces the in-memory list with the file's content, so unsaved edits are lost; a
        /// missing file makes the StreamReader constructor throw.
        /// </summary>
        public static void Load()
        {
            XmlSerializer reader = new XmlSerializer(typeof(List<ServerSettings>));
            using (TextReader file = new StreamReader(@"Servers.config"))
            {
                _instance = (List<ServerSettings>)reader.Deserialize(file);
                file.Close();
            }
        }

        /// <summary>
        /// Calls Load only while the field is null, then returns the same list object each time, so
        /// edits made through it persist in memory until Save.
        /// </summary>
        public static List<ServerSettings> Instance
        {
            get
            {
                if (_instance == null)
                {
                    Load();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each entry describes one primary and secondary replica pair, with its own credentials
        /// and script flags.
        /// </summary>
        public string PrimaryReplica { get; set; }
        public bool PrimaryReplicaWindowsAuthentication { get; set; }
        public string PrimaryReplicaSQLUser { get; set; }
        public string PrimaryReplicaSQLPassword { get; set; }
        public string SecondaryReplica { get; set; }
        public bool SecondaryReplicaWindowsAuthentication { get; set; }
        public string SecondaryReplicaSQLUser { get; set; }
        public string SecondaryReplicaSQLPassword { get; set; }
        public bool ScriptLogins { get; set; }
        public bool ScriptJobs { get; set; }
        public string ScriptJobsToExclude { get; set; }
        public bool ScriptJobsToDelete { get; set; }
        public bool ScriptLinkedServers { get; set; }
        public bool ScriptPermissions { get; set; }
        public bool ScriptConfigurations { get; set; }
        public bool ScriptOperators { get; set; }
        public bool ExecuteScriptFiles { get; set; }
        public bool ScriptWithNoComparassion { get; set; }
    }
}
