using System;
using System.Collections.Generic;
using System.Configuration;

namespace AlwaysOnSyncronizer
{
    /// <summary>
    /// Reads the appSettings of the program's .config file into the static options, and the list
    /// of server entries from Servers.config in the current directory.
    /// </summary>
    public class Servers
    {
        public List<ServerSettings> ServerSettingsList { get; set; }

        /// <summary>
        /// A missing or unreadable Servers.config throws to the caller.
        /// </summary>
        public void Load()
        {
            ExecutionOptions.PathToLocateSQLScriptFiles = ConfigurationManager.AppSettings["PathToLocateSQLScriptFiles"];

            Mail.SendMail = Convert.ToBoolean(ConfigurationManager.AppSettings["SendMail"]);
            Mail.Host = ConfigurationManager.AppSettings["Host"];
            Mail.Port = Convert.ToInt32(ConfigurationManager.AppSettings["Port"]);
            Mail.EnableSsl = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableSsl"]);
            Mail.ToList = ConfigurationManager.AppSettings["ToList"];
            Mail.From = ConfigurationManager.AppSettings["From"];

            ServerSettingsList = ServerSettings.Instance;
        }
    }
}
