/*
 * Static helpers for local SQL Server installations. They find instances, instance folders and the
 * client tools through the local-machine registry, query a server for database names and for the
 * logical file names inside a backup, and build sqlcmd command lines. Instance names are looked up
 * once and cached in a static field shared by TryGetInstanceNames and InstanceNameExists. Folder
 * lookups chain instance name to setup key to SQLPath, while the tools lookup walks versions
 * newest first across both registry views. Each query method opens its own connection per call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Softbiz.Business;

namespace RalnoVel.BakTracker.Business
{
    public static class SqlHelper
    {
        /// <summary>
        /// Value names under this key are instance names; each value's data names that instance's
        /// setup key under REGISTRY_SQL_SERVER.
        /// </summary>
        const string REGISTRY_INSTANCE_NAMES = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        const string REGISTRY_SQL_SERVER = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        public const string DOT_SQL = ".sql";
        public const string GO = "GO";
        public const string SQLPATH = "SQLPath";

        /// <summary>
        /// Shared case-insensitive comparer, so "sqlexpress" matches a registry entry "SQLEXPRESS".
        /// </summary>
        static StringComparer s_comparer = StringComparer.CurrentCultureIgnoreCase;

        /// <summary>
        /// Creates the folder and any missing parents under the user temp path; an existing folder
        /// is left as is, so repeated calls return the same path.
        /// </summary>
        public static string CreateTempFolder()
        {
            string tempFolder = Path.GetTempPath();
            tempFolder = Path.Combine(tempFolder, "CadTech Software\\BakTracker");
            Directory.CreateDirectory(tempFolder);
            return tempFolder;
        }

        /// <summary>
        /// Process-wide cache filled by the first TryGetInstanceNames call; a null lookup result
        /// leaves it null, so the lookup repeats on the next call.
        /// </summary>
        static string[] s_instanceNames = null;

        public static bool InstanceNameExists(string instanceName)
        {
            var instanceNames = TryGetInstanceNames();
            if (instanceNames == null)
                return true; // We don't have instance names, then let SQLCMD try to connect

            foreach (string inst in instanceNames)
                if (s_comparer.Equals(inst, instanceName))
                    return true;

            return false;
        }

        public static string[] TryGetInstanceNames()
        {
            if (s_instanceNames == null)
                s_instanceNames = DatabaseHelper.TryGetLocalInstanceNames();

            return s_instanceNames;
        }

        /// <summary>
        /// Returns true when sys.databases has a row with that name, since ExecuteScalar yields
        /// null when no row comes back. The name travels as a parameter, with null sent as DBNull.
        /// </summary>
        public static bool DatabaseExists(string connectionString, string databaseName)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandType = System.Data.CommandType.Text;

                    command.CommandText = "SELECT 1 FROM sys.databases WHERE name = @name";
                    command.Parameters.AddWithValue("@name", (object)databaseName ?? DBNull.Value);

                    object result = command.ExecuteScalar();

                    return result != null;
                }
            }
        }

        public static string[] GetDatabaseNames(string connectionString)
        {
            var databaseNames = new List<string>();

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    // Leaves out the four system databases and any database flagged as a
                    // replication distributor.
                    command.CommandText = "SELECT name FROM sys.databases"
                                        + " WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')"
                                        + "   AND is_distributor <> 1";

                    var reader = command.ExecuteReader();
                    while (reader.Read())
                        databaseNames.Add(reader[0].ToString());
                }
            }

            return databaseNames.ToArray();
        }

        /// <summary>
        /// Takes two registry steps: the instance's value under Instance Names\SQL gives a setup
        /// key name, and that key's Setup subkey holds SQLPath. For instance "SQLEXPRESS" with data
        /// "MSSQL12.SQLEXPRESS", the second key is Microsoft SQL Server\MSSQL12.SQLEXPRESS\Setup. A
        /// missing key, value or instance throws.
        /// </summary>
        public static string GetInstanceFolder(string instanceName)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_INSTANCE_NAMES);
            if (key == null)
                throw new Exception("Microsoft SQL Server instance names could not be read from the Registry.");

            string[] names = key.GetValueNames();

            foreach (string name in names)
            {
                if (s_comparer.Equals(name, instanceName))
                {
                    string setupName = key.GetValue(name).ToString();
                    key.Close();

                    key = Registry.LocalMachine.OpenSubKey(string.Format(@"{0}\{1}\Setup", REGISTRY_SQL_SERVER, setupName));
                    if (key == null)
                    {
                        string msg = string.Format("Microsoft SQL Server instance {0} information could not be read from the Registry.", name);
                        throw new Exception(msg);
                    }

                    object value = key.GetValue(SQLPATH);
                    key.Close();
                    if (value == null)
                    {
                        string msg = string.Format("Microsoft SQL Server instance {0} path could not be read from the Registry.", name);
                        throw new Exception(msg);
                    }

                    return value.ToString();
                }
            }

            key.Close();
            string errMsg = string.Format("Microsoft SQL Server instance {0} could not be found.", instanceName);
            throw new Exception(errMsg);
        }

        /// <summary>
        /// Resolves the instance folder first, so an unknown instance throws before any folder is
        /// created.
        /// </summary>
        public static string GetInstanceBackupFolder(string instanceName)
        {
            string instanceFolder = GetInstanceFolder(instanceName);
            return GetInstanceBackupFolder(instanceFolder, instanceName);
        }

        public static string GetInstanceBackupFolder(string instanceFolder, string instanceName)
        {
            // Builds a fixed folder at the drive root: "SQLEXPRESS" gives
            // C:\BakTracker-SQLEXPRESS, which CreateDirectory makes if it is missing.
            string backupFolder = @"C:\BakTracker-" + instanceName;

            Directory.CreateDirectory(backupFolder);
            return backupFolder;
        }

        public static string GetInstanceDataFolder(string instanceName)
        {
            string instanceFolder = GetInstanceFolder(instanceName);
            return GetInstanceDataFolder(instanceFolder, instanceName);
        }

        public static string GetInstanceDataFolder(string instanceFolder, string instanceName)
        {
            // The data folder is the Data subfolder of the instance's SQLPath.
            string dataFolder = Path.Combine(instanceFolder, "Data");
            return dataFolder;
        }

        public static void GetLogicalNames(string connectionString, string backupFileName, out string dbLogicalName, out string logLogicalName)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    var sb = new StringBuilder();

                    sb.AppendLine("USE master");
                    // RESTORE FILELISTONLY returns one row per file in the backup; the loop below
                    // finds its columns by name, so their position does not matter.
                    sb.Append("RESTORE FileListOnly FROM DISK = @backupFileName");

                    command.CommandText = sb.ToString();
                    command.Parameters.AddWithValue("@backupFileName", (object)backupFileName ?? DBNull.Value);

                    var reader = command.ExecuteReader();

                    int logicalIndex = -1;
                    int typeIndex = -1;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        if (fieldName.Equals("LogicalName", StringComparison.CurrentCultureIgnoreCase))
                            logicalIndex = i;
                        else if (fieldName.Equals("Type", StringComparison.CurrentCultureIgnoreCase))
                            typeIndex = i;
                    }

                    dbLogicalName = null;
                    logLogicalName = null;

                    // Type D rows are data files and L rows are log files. With several files of
                    // one type the last row wins, and a type absent from the backup leaves its out
                    // value null.
                    while (reader.Read())
                    {
                        string type = reader[typeIndex].ToString();
                        string logicalName = reader[logicalIndex].ToString();

                        switch (type)
                        {
                            case "D":
                                dbLogicalName = logicalName;
                                break;
                            case "L":
                                logLogicalName = logicalName;
                                break;
                        }
                    }
                }
            }
        }

        public static string GetSqlCmdPath()
        {
            string toolsPath = GetToolsPath();
            if (toolsPath == null)
                return null;

            // Appends SqlCmd.exe to the client tools folder found by GetToolsPath.
            string sqlCmdPath = Path.Combine(toolsPath, "SqlCmd.exe");
            return sqlCmdPath;
        }

        /// <summary>
        /// Gets the path of the client tools.
        /// </summary>
        public static string GetToolsPath()
        {
            // Tries versions from newest to oldest and keeps the first hit; versions 120 and later
            // store the folder in ODBCToolsPath, older ones in Path.
            string toolsPath = GetToolsPath("140", "ClientSetup", "ODBCToolsPath");
            if (toolsPath == null)
                toolsPath = GetToolsPath("130", "ClientSetup", "ODBCToolsPath");
            if (toolsPath == null)
                toolsPath = GetToolsPath("120", "ClientSetup", "ODBCToolsPath");
            if (toolsPath == null)
                toolsPath = GetToolsPath("110", "ClientSetup", "Path");
            if (toolsPath == null)
                toolsPath = GetToolsPath("100", "ClientSetup", "Path");
            if (toolsPath == null)
                toolsPath = GetToolsPath("90", "ClientSetup", "Path");
            if (toolsPath == null)
                throw new Exception("Microsoft SQL Server tools path could not be read from the Registry.");

            return toolsPath;
        }

        private static string GetToolsPath(string version, string setupName, string valueName)
        {
            string toolsPath = null;
            // When AssemblyExtensions.IsX64 is true the 64-bit view is read first; the 32-bit view
            // is read whenever nothing has been found yet.
            if (AssemblyExtensions.IsX64)
                toolsPath = GetToolsPath(RegistryView.Registry64, version, setupName, valueName);
            if (toolsPath == null)
                toolsPath = GetToolsPath(RegistryView.Registry32, version, setupName, valueName);
            return toolsPath;
        }

        private static string GetToolsPath(RegistryView registryView, string version, string setupName, string valueName)
        {
            string subKeyName = string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\Tools\{1}", version, setupName);

            // Opening the base key with an explicit view reaches the chosen view's entries
            // whatever the process's own bitness; the base key is closed once the subkey is open.
            var microsoftSqlServerKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            if (microsoftSqlServerKey == null)
                return null;

            var key = microsoftSqlServerKey.OpenSubKey(subKeyName);
            microsoftSqlServerKey.Close();
            if (key == null)
                return null;

            object value = key.GetValue(valueName);
            key.Close();
            if (value == null)
                return null;

            return value.ToString();
        }

        /// <param name="instanceName">Can be <see cref="string.Empty"/> if it is a default instance.</param>
        /// <param name="sqlFileName"></param>
        public static string GetSqlCmdArguments(string instanceName, bool integratedSecurity, string userName, string password, string sqlFileName)
        {
            string credentials = GetCredentials(integratedSecurity, userName, password);

            // Example: "SQLEXPRESS", integrated security and C:\t\a.sql give -S ".\SQLEXPRESS" -E
            // -i "C:\t\a.sql". An empty name yields ".\\" in quotes, which command-line parsing
            // reads back as .\ .
            string arguments = string.Format("-S {0} {1} -i {2}", QuoteArgument(".\\" + instanceName), credentials, QuoteArgument(sqlFileName));
            return arguments;
        }

        private static string GetCredentials(bool integratedSecurity, string userName, string password)
        {
            // -E asks sqlcmd for a trusted connection; otherwise both values are quoted, so spaces
            // or quotes in them stay within one argument.
            if (integratedSecurity)
                return "-E";
            else
                return "-U " + QuoteArgument(userName) + " -P " + QuoteArgument(password);
        }

        /// <summary>
        /// Quotes by the Windows command-line rules, where backslashes stay literal except before a
        /// quote. A run before an embedded quote is doubled plus one, and a trailing run is doubled
        /// so the closing quote stays unescaped. Examples: a"b becomes "a\"b", C:\dir\ becomes
        /// "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Pending backslashes are written only here, once the next character shows whether
                // they come before a quote.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
