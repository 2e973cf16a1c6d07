/*
 * Maps a configuration section whose eight attributes hold deployment settings, each read and
 * written as a string through the base indexer under the attribute's own name.
 */
using System;
using System.Configuration;

namespace Norvitro.DataPlatform.Core.DB
{
    /// <summary>
    /// Marked obsolete, so any code that still uses this section gets a compiler warning.
    /// </summary>
    [Obsolete("Not used anymore")]
    public class DBDeploymentConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Each property name matches its attribute name exactly, so renaming one without the other
        /// stops existing config files from being read.
        /// </summary>
        [ConfigurationProperty("ConnectionString")]
        public string ConnectionString { get { return (string)this["ConnectionString"]; } set { this["ConnectionString"] = value; } }

        [ConfigurationProperty("DBName")]
        public string DBName { get { return (string)this["DBName"]; } set { this["DBName"] = value; } }

        [ConfigurationProperty("ScriptDirectory")]
        public string ScriptDirectory { get { return (string)this["ScriptDirectory"]; } set { this["ScriptDirectory"] = value; } }

        [ConfigurationProperty("OutputFile")]
        public string OutputFile { get { return (string)this["OutputFile"]; } set { this["OutputFile"] = value; } }

        [ConfigurationProperty("StatementDelimiter")]
        public string StatementDelimiter { get { return (string)this["StatementDelimiter"]; } set { this["StatementDelimiter"] = value; } }

        [ConfigurationProperty("StatementDelimiterType")]
        public string StatementDelimiterType { get { return (string)this["StatementDelimiterType"]; } set { this["StatementDelimiterType"] = value; } }

        /// <summary>
        /// Both version limits are kept as strings, so any caller must parse them before comparing
        /// them.
        /// </summary>
        [ConfigurationProperty("LastVersionToUpdate")]
        public string LastVersionToUpdate { get { return (string)this["LastVersionToUpdate"]; } set { this["LastVersionToUpdate"] = value; } }

        [ConfigurationProperty("LastScriptNumberToRun")]
        public string LastScriptNumberToRun { get { return (string)this["LastScriptNumberToRun"]; } set { this["LastScriptNumberToRun"] = value; } }
    }
}
