// Stand-in for a local SQL Server instance: the databases as files and the statements that
// BakTracker sends, carried out on those files with the messages that SQL Server sends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    /// <summary>An instance: database X is Data/X.mdf, with its log Data/X_log.ldf when it has one.</summary>
    internal class Instance
    {
        static readonly string[] s_systemDatabases = { "master", "tempdb", "model", "msdb" };

        public Instance(string name, string folder)
        {
            Name = name;
            Folder = folder;
            DataFolder = Path.Combine(folder, "Data");
        }

        public string Name { get; private set; }
        public string Folder { get; private set; }
        public string DataFolder { get; private set; }

        public IEnumerable<string> Databases
        {
            get
            {
                // Each system database is listed whether or not it has a file, and any .mdf in the
                // Data folder counts as a database, whereas SQL Server keeps its list of databases
                // in master.
                return s_systemDatabases.Concat(Directory.GetFiles(DataFolder, "*.mdf").Select(Path.GetFileNameWithoutExtension))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>Gets the name of the database as it is stored, or null when it doesn't exist.</summary>
        public string FindDatabase(string name)
        {
            return Databases.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public string DataFile(string database)
        {
            return Path.Combine(DataFolder, database + ".mdf");
        }

        public string LogFile(string database)
        {
            return Path.Combine(DataFolder, database + "_log.ldf");
        }
    }

    /// <summary>A file of a backup: its logical name, type (D data, L log), original path and data.</summary>
    internal class BackupFile
    {
        public string LogicalName;
        public string Type;
        public string PhysicalName;
        public byte[] Data;

        const string MAGIC = "SQL Server stand-in backup 1";

        /// <summary>
        /// The file is in this code's own format, not SQL Server's backup format, so a backup made
        /// by SQL Server fails here with error 3241, and one written here can't be restored on SQL
        /// Server.
        /// </summary>
        public static void Write(string path, List<BackupFile> files)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(MAGIC);
                writer.Write(files.Count);
                foreach (var file in files)
                {
                    writer.Write(file.LogicalName);
                    writer.Write(file.Type);
                    writer.Write(file.PhysicalName);
                    writer.Write(file.Data.Length);
                    writer.Write(file.Data);
                }
            }
        }

        /// <summary>Reads the files of a backup; null when it is not one.</summary>
        public static List<BackupFile> Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                try
                {
                    if (reader.ReadString() != MAGIC)
                        return null;
                    var files = new List<BackupFile>();
                    for (int count = reader.ReadInt32(); files.Count < count; )
                        files.Add(new BackupFile { LogicalName = reader.ReadString(), Type = reader.ReadString(), PhysicalName = reader.ReadString(), Data = reader.ReadBytes(reader.ReadInt32()) });
                    return files;
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>A statement's error, sent as SQL Server sends it.</summary>
    internal class SqlError : Exception
    {
        public SqlError(int number, int state, string message, int followNumber = 0, string followMessage = null)
            : base(message)
        {
            Number = number;
            State = state;
            FollowNumber = followNumber;
            FollowMessage = followMessage;
        }

        public int Number { get; private set; }
        public int State { get; private set; }
        public int FollowNumber { get; private set; }
        public string FollowMessage { get; private set; }
    }

    /// <summary>
    /// One batch: parsed whole first, as SQL Server does (a statement it does not know is a syntax
    /// error and nothing runs), then run statement by statement until one fails.
    /// </summary>
    internal class Batch
    {
        const string ID = @"(?:\[(?:[^\]]|\]\])*\]|[\w@#$]+)";
        const string LIT = @"(?:N?'(?:[^']|'')*'|@\w+)";
        const RegexOptions OPTIONS = RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture;

        private readonly Instance m_instance;
        private readonly Dictionary<string, object> m_parameters;
        private readonly TokenWriter m_tokens;
        private readonly byte m_doneToken;
        private readonly List<KeyValuePair<Regex, Action<Match>>> m_statements = new List<KeyValuePair<Regex, Action<Match>>>();
        private bool m_noCount;
        private bool m_skip;
        private int m_rowCount;

        public Batch(Instance instance, string database, Dictionary<string, object> parameters, TokenWriter tokens, bool rpc)
        {
            m_instance = instance;
            Database = database;
            m_parameters = parameters ?? new Dictionary<string, object>();
            m_tokens = tokens;
            m_doneToken = (byte)(rpc ? 0xFF : 0xFD);

            Add(@"USE\s+(?<db>ID)", Use);
            Add(@"SET\s+NOCOUNT\s+(?<on>ON|OFF)", m => m_noCount = m.Groups["on"].Value.Equals("ON", StringComparison.OrdinalIgnoreCase));
            Add(@"BACKUP\s+(?<kind>DATABASE|LOG)\s+(?<db>ID)\s+TO\s+DISK\s*=\s*(?<path>LIT)", Backup);
            Add(@"RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*(?<path>LIT)", RestoreFileList);
            Add(@"RESTORE\s+DATABASE\s+(?<db>ID)\s+FROM\s+DISK\s*=\s*(?<path>LIT)(\s+WITH\s+(REPLACE|MOVE\s+(?<from>LIT)\s+TO\s+(?<to>LIT))(\s*,\s*(REPLACE|MOVE\s+(?<from>LIT)\s+TO\s+(?<to>LIT)))*)?", Restore);
            // Only this form of IF is understood, and statements are skipped up to the next END,
            // so nested blocks don't work as they would in T-SQL.
            Add(@"IF\s*\(\s*\(\s*SELECT\s+db_id\s*\(\s*(?<name>LIT)\s*\)\s*\)\s*IS\s+NOT\s+NULL\s*\)\s*BEGIN\b", m => m_skip = m_instance.FindDatabase(Literal(m, "name")) == null);
            Add(@"END\b", m => { });
            Add(@"ALTER\s+DATABASE\s+(?<db>ID)\s+SET\s+single_user\s+WITH\s+ROLLBACK\s+IMMEDIATE", SingleUser);
            Add(@"DROP\s+DATABASE\s+(?<db>ID)", Drop);
            Add(@"SELECT\s+1\s+FROM\s+sys\.databases\s+WHERE\s+name\s*=\s*(?<name>LIT)", m => Select(new[] { "" }, m_instance.Databases.Where(n => n.Equals(Literal(m, "name"), StringComparison.OrdinalIgnoreCase)).Select(n => new object[] { 1 }).ToList()));
            Add(@"SELECT\s+name\s+FROM\s+sys\.databases\s+WHERE\s+name\s+NOT\s+IN\s*\(\s*(?<name>LIT)(\s*,\s*(?<name>LIT))*\s*\)\s+AND\s+is_distributor\s*<>\s*1", m =>
                Select(new[] { "name" }, m_instance.Databases.Where(n => !m.Groups["name"].Captures.Cast<Capture>().Any(c => Value(c.Value).Equals(n, StringComparison.OrdinalIgnoreCase))).Select(n => new object[] { n }).ToList()));
        }

        /// <summary>Gets the database that the batch ends in.</summary>
        public string Database { get; private set; }

        private void Add(string pattern, Action<Match> run)
        {
            pattern = @"\G" + pattern.Replace("ID", ID).Replace("LIT", LIT);
            m_statements.Add(new KeyValuePair<Regex, Action<Match>>(new Regex(pattern, OPTIONS), run));
        }

        public void Run(string text)
        {
            var parsed = new List<KeyValuePair<Match, Action<Match>>>();
            var separator = new Regex(@"\G(\s|;|--[^\n]*)*");
            int position = separator.Match(text).Length;
            while (position < text.Length)
            {
                // Only the statement forms registered in the constructor are known; any other
                // T-SQL gives error 102 here, though SQL Server would run it.
                var statement = m_statements.Select(s => new KeyValuePair<Match, Action<Match>>(s.Key.Match(text, position), s.Value)).FirstOrDefault(s => s.Key.Success);
                if (statement.Key == null)
                {
                    string near = Regex.Match(text.Substring(position), @"^\S+").Value;
                    m_tokens.Message(0xAA, 102, 1, 15, string.Format("Incorrect syntax near '{0}'.", near), m_instance.Name).Done(m_doneToken, 0x02, 0);
                    return;
                }
                parsed.Add(statement);
                position = statement.Key.Index + statement.Key.Length;
                position += separator.Match(text, position).Length;
            }
            foreach (var statement in parsed)
            {
                if (m_skip && !statement.Key.Value.StartsWith("END", StringComparison.OrdinalIgnoreCase))
                    continue;
                m_skip = false;
                m_rowCount = -1;
                try
                {
                    statement.Value(statement.Key);
                }
                catch (Exception ex)
                {
                    // An operating system error, such as a MOVE to a missing folder, is sent as a
                    // statement error too.
                    var error = ex as SqlError ?? new SqlError(5133, 1, ex.Message);
                    m_tokens.Message(0xAA, error.Number, (byte)error.State, 16, error.Message, m_instance.Name);
                    if (error.FollowMessage != null)
                        m_tokens.Message(0xAA, error.FollowNumber, 1, 16, error.FollowMessage, m_instance.Name);
                    m_tokens.Done(m_doneToken, 0x02, 0);
                    return;
                }
                if (m_rowCount < 0 || m_noCount)
                    m_tokens.Done(m_doneToken, 0x01, 0);
                else
                    m_tokens.Done(m_doneToken, 0x11, m_rowCount);
            }
        }

        #region Values
        private string Identifier(Match match, string group)
        {
            var value = match.Groups[group].Value;
            return value.StartsWith("[") ? value.Substring(1, value.Length - 2).Replace("]]", "]") : value;
        }

        private string Literal(Match match, string group)
        {
            return Value(match.Groups[group].Value);
        }

        /// <summary>Gets the value of a string literal, or of a parameter.</summary>
        private string Value(string value)
        {
            if (!value.StartsWith("@"))
                return Unquote(value);
            object parameter;
            if (!m_parameters.TryGetValue(value, out parameter))
                throw new SqlError(137, 2, string.Format("Must declare the scalar variable \"{0}\".", value));
            return parameter == null ? null : parameter.ToString();
        }

        private static string Unquote(string literal)
        {
            literal = literal.TrimStart('N', 'n');
            return literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }

        private string RequireDatabase(string name, int followNumber, string followMessage)
        {
            var database = m_instance.FindDatabase(name);
            if (database == null)
                throw new SqlError(911, 1, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name), followNumber, followMessage);
            return database;
        }

        private void Info(int number, string format, params object[] args)
        {
            m_tokens.Message(0xAB, number, 1, 0, string.Format(format, args), m_instance.Name);
        }

        private void Select(string[] columns, List<object[]> rows)
        {
            m_tokens.Rows(columns, rows);
            m_rowCount = rows.Count;
        }
        #endregion

        #region Statements
        private void Use(Match match)
        {
            var database = RequireDatabase(Identifier(match, "db"), 0, null);
            m_tokens.EnvChange(1, database, Database);
            Info(5701, "Changed database context to '{0}'.", database);
            Database = database;
        }

        /// <summary>Writes the data file and log file, or the log file alone, of the database to a backup.</summary>
        private void Backup(Match match)
        {
            string kind = match.Groups["kind"].Value.ToUpperInvariant();
            string terminating = string.Format("BACKUP {0} is terminating abnormally.", kind);
            var database = RequireDatabase(Identifier(match, "db"), 3013, terminating);
            var path = Literal(match, "path");
            var log = m_instance.LogFile(database);
            // The recovery model is inferred from whether a log file exists, not from a database
            // setting as in SQL Server, and BACKUP LOG copies the whole log file without
            // truncating it.
            if (kind == "LOG" && !File.Exists(log))
                throw new SqlError(4208, 1, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE.", 3013, terminating);

            var stopwatch = Stopwatch.StartNew();
            var files = new List<BackupFile>();
            if (kind == "DATABASE")
                files.Add(new BackupFile { LogicalName = database, Type = "D", PhysicalName = m_instance.DataFile(database), Data = ReadData(m_instance.DataFile(database)) });
            files.Add(new BackupFile { LogicalName = database + "_log", Type = "L", PhysicalName = log, Data = ReadData(log) });
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
                throw new SqlError(3201, 1, string.Format("Cannot open backup device '{0}'. Operating system error 3(The system cannot find the path specified.).", path), 3013, terminating);
            // File.Create replaces any file already at the path, whereas SQL Server by default
            // appends a new backup set to existing media.
            BackupFile.Write(path, files);
            Processed(string.Format("BACKUP {0}", kind), database, files, stopwatch);
        }

        private static byte[] ReadData(string fileName)
        {
            return File.Exists(fileName) ? File.ReadAllBytes(fileName) : new byte[0];
        }

        private void Processed(string statement, string database, List<BackupFile> files, Stopwatch stopwatch)
        {
            int total = 0;
            foreach (var file in files)
            {
                // Pages are counted from the file size rounded up to 8192 bytes, so a 10000-byte
                // file counts as 2 pages, rather than from the pages in use.
                int pages = (file.Data.Length + 8191) / 8192;
                total += pages;
                Info(4035, "Processed {0} pages for database '{1}', file '{2}' on file 1.", pages, database, file.LogicalName);
            }
            double seconds = Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
            Info(3014, "{0} successfully processed {1} pages in {2:0.000} seconds ({3:0.000} MB/sec).", statement, total, seconds, total * 8192 / 1048576.0 / seconds);
        }

        private List<BackupFile> ReadBackup(string path, string terminating)
        {
            if (!File.Exists(path))
                throw new SqlError(3201, 2, string.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", path), 3013, terminating);
            var files = BackupFile.Read(path);
            if (files == null)
                throw new SqlError(3241, 0, string.Format("The media family on device '{0}' is incorrectly formed. SQL Server cannot process this media family.", path), 3013, terminating);
            return files;
        }

        private void RestoreFileList(Match match)
        {
            var files = ReadBackup(Literal(match, "path"), "RESTORE FILELIST is terminating abnormally.");
            // Only three columns are returned, while SQL Server's RESTORE FILELISTONLY returns
            // many more.
            Select(new[] { "LogicalName", "PhysicalName", "Type" }, files.Select(f => new object[] { f.LogicalName, f.PhysicalName, f.Type }).ToList());
        }

        /// <summary>Writes the files of the backup to their MOVE paths, or else to their original paths.</summary>
        private void Restore(Match match)
        {
            const string terminating = "RESTORE DATABASE is terminating abnormally.";
            var database = Identifier(match, "db");
            var stopwatch = Stopwatch.StartNew();
            var files = ReadBackup(Literal(match, "path"), terminating);
            var targets = files.ToDictionary(f => f.LogicalName, f => f.PhysicalName, StringComparer.OrdinalIgnoreCase);
            var from = match.Groups["from"].Captures;
            for (int i = 0; i < from.Count; i++)
            {
                var logicalName = Unquote(from[i].Value);
                if (!targets.ContainsKey(logicalName))
                    throw new SqlError(3234, 2, string.Format("Logical file '{0}' is not part of database '{1}'. Use RESTORE FILELISTONLY to list the logical file names.", logicalName, database), 3013, terminating);
                targets[logicalName] = Unquote(match.Groups["to"].Captures[i].Value);
            }
            // REPLACE is accepted but ignored: files are written over whatever is there, and
            // nothing checks the database name against the backup, whereas SQL Server can refuse
            // such a restore without REPLACE.
            foreach (var file in files)
                File.WriteAllBytes(targets[file.LogicalName], file.Data);
            // The restored database is found later only if its data file is named <name>.mdf in
            // the Data folder; the name in RESTORE DATABASE is not used for any file.
            Processed("RESTORE DATABASE", database, files, stopwatch);
        }

        private void SingleUser(Match match)
        {
            RequireDatabase(Identifier(match, "db"), 5069, "ALTER DATABASE statement failed.");
            // Only existence is checked and a message is sent; no single-user mode is set, unlike
            // SQL Server.
            Info(5060, "Nonqualified transactions are being rolled back. Estimated rollback completion: 100%.");
        }

        private void Drop(Match match)
        {
            var name = Identifier(match, "db");
            var database = m_instance.FindDatabase(name);
            if (database == null)
                throw new SqlError(3701, 1, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", name));
            // Only the files are deleted; SQL Server would refuse to drop a system database or one
            // in use.
            File.Delete(m_instance.DataFile(database));
            File.Delete(m_instance.LogFile(database));
        }
        #endregion
    }
}
