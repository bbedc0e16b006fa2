/*
 * Restores a SQL Server database from a backup file by staging a copy of the backup in the
 * instance's backup folder, writing a sqlcmd script and running sqlcmd against the instance.
 * RestoreBackup resolves the instance folders, copies or extracts the .bak, gets the data and log
 * logical names from SqlHelper, writes the script into a temp folder, then runs sqlcmd with its
 * standard output streamed into Output. Afterwards it removes the script, the staged .bak and, if
 * it is left empty, the instance backup folder. Extension methods give compression types display
 * names and file extensions.
 */
using System;
using System.Diagnostics;
using System.IO;
using Softbiz.Business;

namespace RalnoVel.BakTracker.Business
{
    public class BackupRestorer
    {
        public RestoreTask RestoreTask { get; private set; }
        /// <summary>
        /// Accumulated text for the caller: sqlcmd output lines plus any exception text.
        /// </summary>
        public string Output { get; private set; }

        private string m_instanceFolder;
        private string m_instanceBackupFolder;
        private string m_instanceDataFolder;

        /// <summary>
        /// Holds the generated script and is sqlcmd's working directory.
        /// </summary>
        private string m_tempFolder;
        /// <summary>
        /// Path of the staged backup copy, named with a new GUID so it cannot clash with other
        /// files; it is deleted in the finally block.
        /// </summary>
        private string m_tempBak;
        private string m_dbLogicalName;
        private string m_logLogicalName;
        private string m_dbFileName;
        private string m_logFileName;
        private string m_sqlFileName;
        /// <summary>
        /// Buffer for sqlcmd output, seeded from Output before the process starts so text already
        /// in Output is kept.
        /// </summary>
        private string m_outputTemp;

        public BackupRestorer(RestoreTask restoreTask)
        {
            RestoreTask = restoreTask;
        }

        public void RestoreBackup()
        {
            try
            {
                // Order matters: the backup and data folders are derived from the instance folder,
                // and the staged .bak must exist before its logical names are read.
                m_instanceFolder = SqlHelper.GetInstanceFolder(RestoreTask.InstanceName);
                m_instanceBackupFolder = SqlHelper.GetInstanceBackupFolder(m_instanceFolder, RestoreTask.InstanceName);
                m_instanceDataFolder = SqlHelper.GetInstanceDataFolder(m_instanceFolder, RestoreTask.InstanceName);
                m_tempFolder = SqlHelper.CreateTempFolder();
                CopyBackupFileToInstanceBackupFolder();
                SqlHelper.GetLogicalNames(RestoreTask.ConnectionString, m_tempBak, out m_dbLogicalName, out m_logLogicalName);
                // Example: DatabaseName "Sales" gives "Sales.mdf" and "Sales_log.ldf" in the
                // instance data folder.
                m_dbFileName = Path.Combine(m_instanceDataFolder, RestoreTask.DatabaseName + ".mdf");
                m_logFileName = Path.Combine(m_instanceDataFolder, RestoreTask.DatabaseName + "_log.ldf");
                CreateSqlFile();
                m_outputTemp = Output;

                var process = new Process();
                var startInfo = process.StartInfo;
                startInfo.FileName = SqlHelper.GetSqlCmdPath();
                startInfo.Arguments = GetSqlCmdArguments();
                startInfo.WorkingDirectory = m_tempFolder;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                // The handler is attached before Start, and BeginOutputReadLine then calls it once
                // per output line on a background thread.
                process.OutputDataReceived += OnProcessOutputDataReceived;

                process.Start();
                process.BeginOutputReadLine();
                // The parameterless WaitForExit also waits until the redirected output has been
                // fully read.
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                // The exception text goes into Output before rethrowing, so callers get both the
                // message and the failure; cleanup in finally still runs.
                AppendToOutput(ex);
                throw;
            }
            finally
            {
                // Each deletion has its own try so a failure on one is logged and does not stop
                // the next.
                if (m_sqlFileName != null)
                {
                    try
                    {
                        File.Delete(m_sqlFileName);
                    }
                    catch (Exception ex)
                    {
                        AppendToOutput(ex);
                    }
                }
                if (m_tempBak != null)
                {
                    try
                    {
                        if (File.Exists(m_tempBak))
                            File.Delete(m_tempBak);
                    }
                    catch (Exception ex)
                    {
                        AppendToOutput(ex);
                    }
                }
                // Runs after the staged .bak is gone, so the folder can be empty and be removed.
                TryDeleteInstanceBackupFolderIfEmpty();
            }
        }

        /// <summary>
        /// For sqlcmd lines this is raised on the output-reading thread, not the caller's thread.
        /// </summary>
        public event EventHandler OutputChanged;

        private void OnOutputChanged()
        {
            if (OutputChanged != null) OutputChanged(this, EventArgs.Empty);
        }

        private void OnProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // At end of stream e.Data is null, so that call adds only a line break.
            m_outputTemp += e.Data + Environment.NewLine;
            Output = m_outputTemp;
            OnOutputChanged();
        }

        private void CopyBackupFileToInstanceBackupFolder()
        {
            // One GUID names both the staged .bak and the extraction folder "temp"+GUID.
            var tempBakFileName = Guid.NewGuid().ToString();
            m_tempBak = Path.Combine(m_instanceBackupFolder, tempBakFileName + ".bak");
            if (RestoreTask.IsBackUpFileCompressed)
            {
                var extractionFolder = Path.Combine(m_instanceBackupFolder, "temp" + tempBakFileName);
                Directory.CreateDirectory(extractionFolder);
                try
                {
                    var tempBak = ExtractCompressedBackupFile(extractionFolder);
                    File.Copy(tempBak, m_tempBak);
                }
                finally
                {
                    // Only the extracted .bak is kept; the extraction folder and anything else
                    // unpacked are removed, also when no .bak was found or the copy failed.
                    Directory.Delete(extractionFolder, true);
                }
            }
            else
            {
                File.Copy(RestoreTask.BackupFileName, m_tempBak);
            }
        }

        private string ExtractCompressedBackupFile(string folder)
        {
            var process = new Process();
            var startInfo = process.StartInfo;
            startInfo.FileName = @"7za.exe";
            // The 7-Zip "e" command extracts only entries matching *.bak, without their folder
            // paths, into the folder given by -o.
            startInfo.Arguments = string.Format(@"e -o""{0}"" ""{1}"" *.bak", folder, RestoreTask.BackupFileName);
            startInfo.WorkingDirectory = folder;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;

            process.Start();
            process.WaitForExit();
            process.Close();

            // The extractor's exit code is not read: if no .bak appears an ArgumentException names
            // the archive, and with several the first one GetFiles returns is used.
            var tempBaks = Directory.GetFiles(folder, "*.bak");
            if (tempBaks.Length == 0) throw new ArgumentException(string.Format(StringsBtb.ArchiveDoesNotContainBak, RestoreTask.BackupFileName));
            return tempBaks[0];
        }

        private void CreateSqlFile()
        {
            SetSqlFileName();
            // Removes any leftover file with the same name before creating it.
            if (File.Exists(m_sqlFileName)) File.Delete(m_sqlFileName);
            using (var sw = File.CreateText(m_sqlFileName))
            {
                // Script layout: USE master, an optional drop, RESTORE WITH REPLACE moving both
                // logical files to the data folder, each batch ended by SqlHelper.GO, then QUIT.
                sw.WriteLine("USE master");
                sw.WriteLine(SqlHelper.GO);

                // The database is dropped only if db_id finds it; SINGLE_USER WITH ROLLBACK
                // IMMEDIATE rolls back and disconnects other sessions so the DROP can go ahead.
                if (RestoreTask.DropDatabase)
                {
                    sw.Write(@"IF ((SELECT db_id('");
                    // The name is escaped as a string literal here and as an identifier elsewhere;
                    // for O'Br]x that gives 'O''Br]x' and [O'Br]]x].
                    sw.Write(EscapeLiteral(RestoreTask.DatabaseName));
                    sw.WriteLine("')) IS NOT NULL)");
                    sw.WriteLine("BEGIN");
                    sw.Write("ALTER DATABASE ");
                    sw.Write(QuoteName(RestoreTask.DatabaseName));
                    sw.WriteLine(" SET single_user WITH ROLLBACK IMMEDIATE");
                    sw.Write("DROP DATABASE ");
                    sw.WriteLine(QuoteName(RestoreTask.DatabaseName));
                    sw.WriteLine("END");
                    sw.WriteLine(SqlHelper.GO);
                }

                sw.Write("RESTORE DATABASE ");
                sw.WriteLine(QuoteName(RestoreTask.DatabaseName));
                sw.Write("FROM DISK = '");
                sw.Write(EscapeLiteral(m_tempBak));
                sw.WriteLine(@"'");
                sw.WriteLine("WITH REPLACE");
                sw.Write(",MOVE '");
                sw.Write(EscapeLiteral(m_dbLogicalName));
                sw.Write("' TO '");
                sw.Write(EscapeLiteral(m_dbFileName));
                sw.WriteLine(@"'");
                sw.Write(",MOVE '");
                sw.Write(EscapeLiteral(m_logLogicalName));
                sw.Write("' TO '");
                sw.Write(EscapeLiteral(m_logFileName));
                sw.WriteLine(@"'");
                sw.WriteLine(SqlHelper.GO);
                sw.WriteLine("QUIT");
            }
        }

        /// <summary>
        /// Brackets the name and doubles any closing bracket; null or empty comes back unchanged.
        /// </summary>
        private static string QuoteName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside '...'; null stays null and is written as nothing.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }

        private void DeleteSqlFile()
        {
            if (m_sqlFileName == null) return;
            File.Delete(m_sqlFileName);
        }

        private void SetSqlFileName()
        {
            m_sqlFileName = Path.Combine(m_tempFolder, Guid.NewGuid().ToString() + SqlHelper.DOT_SQL);
        }

        private string GetSqlCmdArguments()
        {
            // Passes the script path and the task's instance and credentials to SqlHelper to build
            // the command line.
            return SqlHelper.GetSqlCmdArguments(RestoreTask.InstanceName, RestoreTask.IntegratedSecurity, RestoreTask.UserName, RestoreTask.Password, m_sqlFileName);
        }

        private void TryDeleteInstanceBackupFolderIfEmpty()
        {
            try
            {
                // AllDirectories counts files in subfolders too; the non-recursive Delete fails if
                // empty subfolders remain, and any error, including a folder that was never
                // resolved, is written to Output.
                var fileNames = Directory.GetFiles(m_instanceBackupFolder, "*.*", SearchOption.AllDirectories);
                if (fileNames == null || fileNames.Length == 0) Directory.Delete(m_instanceBackupFolder);
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one does not raise OutputChanged.
        /// </summary>
        private void AppendToOutput()
        {
            Output += Environment.NewLine;
        }

        private void AppendToOutput(Exception ex)
        {
            Output += Environment.NewLine;
            Output += ex.ToString();
            OnOutputChanged();
        }

        private void AppendToOutput(string value)
        {
            Output += Environment.NewLine;
            Output += value;
            OnOutputChanged();
        }
    }

    public static class CompressionTypeExtensions
    {
        /// <summary>
        /// The receiver value is not used; the list is built by DisplayValueItems with
        /// GetFriendlyName as the label function.
        /// </summary>
        public static DisplayValueItems GetList(this CompressionType value)
        {
            return DisplayValueItems.GetList<CompressionType>(GetFriendlyName);
        }

        public static string GetFriendlyName(this CompressionType value)
        {
            return value.GetFriendlyName(true);
        }

        /// <summary>
        /// SevenZip gets the "recommended" text only when the flag is true, and the one-argument
        /// overload passes true; unknown values give an empty string.
        /// </summary>
        public static string GetFriendlyName(this CompressionType value, bool appendRecommendedTo7Zip)
        {
            switch (value)
            {
                case CompressionType.None:
                    return StringsBtb.DontCompress;
                case CompressionType.SevenZip:
                    if (appendRecommendedTo7Zip) return StringsBtb.SevenZipRecommended;
                    return StringsBtb.SevenZip;
                case CompressionType.Zip:
                    return StringsBtb.Zip;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// None and unknown values give an empty string, so the result can be appended to a file
        /// name unchecked.
        /// </summary>
        public static string GetExtension(this CompressionType value)
        {
            switch (value)
            {
                case CompressionType.SevenZip:
                    return ".7z";
                case CompressionType.Zip:
                    return ".zip";
            }
            return string.Empty;
        }
    }
}
