using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Softbiz.Business;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// Runs one backup task: writes a script, runs it with the SQL client, moves the files,
    /// optionally compresses, deletes old backups and logs the result.
    /// </summary>
    public class BackupCreator
    {
        #region Properties
        /// <summary>Gets the Id of the BackupTask being used by this object</summary>
        public Guid Id { get; private set; }

        /// <summary>Get the output of the SqlCmd process as a string</summary>
        public string Output { get; private set; }

        /// <summary>Gets the full path to the destination BAK file</summary>
        public string DestinationBakFileName { get; private set; }

        /// <summary>Gets the full path to the destination TRN file</summary>
        public string DestinationTrnFileName { get; private set; }

        /// <summary>Gets the full path to the destination ZIP file</summary>
        public string DestinationZipFileName { get; private set; }

        /// <summary>Gets the BackupTask being used by this object</summary>
        public BackupTask BackupTask { get; private set; }
        #endregion

        #region Private fields
        private string m_instanceBackupFolder;
        private string m_tempFolder;
        private string m_tempBak;
        private string m_tempTrn;
        private string m_sqlFileName;
        private string m_outputTemp;
        private BackupLogItems m_logItems;
        private BackupResult m_result;
        #endregion

        public BackupCreator(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Exceptions are logged and rethrown; the script file is removed and the log saved in
        /// every case where the log loaded.
        /// </summary>
        public void CreateBackup()
        {
            try
            {
                BackupTask = BackupTask.GetBackupTask(Id);

                try
                {
                    // A failed log load is recorded but does not stop the backup; no log entry is
                    // saved then.
                    m_logItems = BackupLogItems.GetBackupLogItems(BackupTask);
                }
                catch (Exception ex)
                {
                    AppendToOutput(ex);
                    m_result = BackupResult.Error;
                }

                m_instanceBackupFolder = SqlHelper.GetInstanceBackupFolder(BackupTask.InstanceName);
                m_tempFolder = SqlHelper.CreateTempFolder();

                SetTempBakAndTrn();

                CreateSqlFile();

                // Seeds the buffer the output handler appends to, so earlier text is kept.
                m_outputTemp = Output;

                var process = new Process();
                var startInfo = process.StartInfo;
                startInfo.FileName = SqlHelper.GetSqlCmdPath();
                startInfo.Arguments = GetSqlCmdArguments();
                startInfo.WorkingDirectory = m_tempFolder;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                process.OutputDataReceived += OnProcessOutputDataReceived;

                process.Start();
                // Asynchronous reading keeps a full output pipe from blocking the client before
                // WaitForExit returns.
                process.BeginOutputReadLine();

                process.WaitForExit();
                process.Close();

                // Success is judged only by the client's messages, not by its exit code.
                string lower = Output.ToLower();
                if (!lower.Contains("backup database successfully"))
                {
                    m_result = BackupResult.DatabaseError;
                    // Without a full backup nothing is moved, compressed or deleted.
                    return;
                }
                // A missing log backup is recorded but the full backup still goes ahead.
                if (!lower.Contains("backup log successfully"))
                    m_result = BackupResult.TransactionLogError;

                // create the destination directory (if it already exists nothing will happen)
                Directory.CreateDirectory(BackupTask.DestinationFolder);

                MoveBakToDestinationFolder();
                MoveTrnToDestinationFolder();

                // Runs after both moves so the folder is only empty once the files are gone.
                TryDeleteInstanceBackupFolderIfEmpty();

                AppendToOutput();

                TryCompressBakAndTrn();
                TryDeleteOldBackups();
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
                m_result = BackupResult.Error;
                // Rethrown so the BackgroundWorker reports the failure in RunWorkerCompleted.
                throw;
            }
            finally
            {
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
                if (m_logItems != null)
                    TrySaveLogItems();
            }
        }

        #region OutputChanged event
        public event EventHandler OutputChanged;
        
        private void OnOutputChanged()
        {
            if (OutputChanged != null)
                OutputChanged(this, EventArgs.Empty);
        }
        #endregion

        #region Private methods
        private void OnProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Runs on a thread-pool thread; e.Data is null at end of stream, which adds only a
            // blank line.
            m_outputTemp += e.Data + Environment.NewLine;
            Output = m_outputTemp;
            OnOutputChanged();
        }

        /// <summary>Calculates the temporary names for the BAK and TRN files and stores them in member variables.</summary>
        private void SetTempBakAndTrn()
        {
            string databaseName = BackupTask.DatabaseName;

            if (BackupTask.AppendTimestamp)
            {
                // create the timestamp
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
                // With a timestamp each run gets distinct names, e.g. "Sales 2024-01-31 22.05.00
                // full backup.bak"; without it earlier files are overwritten.
                databaseName += " " + timestamp;
            }

            // make room for both a full backup and a transaction log backup
            m_tempBak = Path.Combine(m_instanceBackupFolder, databaseName + " full backup.bak");
            m_tempTrn = Path.Combine(m_instanceBackupFolder, databaseName + " transaction log.trn");
        }

        /// <summary>Creates the SQL file and stores the file name in a member variable.</summary>
        private void CreateSqlFile()
        {
            SetSqlFileName();

            if (File.Exists(m_sqlFileName))
                File.Delete(m_sqlFileName);

            using (var sw = File.CreateText(m_sqlFileName))
            {
                // The USE and each BACKUP are separated by GO so each runs as its own batch.
                sw.Write("USE ");
                sw.WriteLine(QuoteName(BackupTask.DatabaseName));
                sw.WriteLine(SqlHelper.GO);
                sw.WriteLine("SET NOCOUNT ON");
                sw.Write("BACKUP DATABASE ");
                sw.Write(QuoteName(BackupTask.DatabaseName));
                sw.Write(" TO DISK = '");
                sw.Write(EscapeLiteral(m_tempBak));
                sw.WriteLine("'");
                sw.WriteLine(SqlHelper.GO);
                sw.Write("BACKUP LOG ");
                sw.Write(QuoteName(BackupTask.DatabaseName));
                sw.Write(" TO DISK = '");
                sw.Write(EscapeLiteral(m_tempTrn));
                sw.WriteLine("'");
                sw.WriteLine(SqlHelper.GO);
                sw.WriteLine("QUIT");
            }
        }

        /// <summary>Encloses a database name in brackets so it can be used safely as an identifier.</summary>
        private static string QuoteName(string name)
        {
            // Doubling "]" keeps the name one identifier, e.g. "a]b" becomes "[a]]b]". A null name
            // becomes "[]".
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>Escapes single quotes so the value can be used safely inside a string literal.</summary>
        private static string EscapeLiteral(string value)
        {
            // Doubling quotes keeps the path in the literal, e.g. "O'Brien" becomes "O''Brien".
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>Deletes the SQL file if it exists.</summary>
        private void DeleteSqlFile()
        {
            if (m_sqlFileName == null)
                return;

            File.Delete(m_sqlFileName);
        }

        /// <summary>Sets the SQL file name in a member variable.</summary>
        private void SetSqlFileName()
        {
            m_sqlFileName = Path.Combine(m_tempFolder, BackupTask.Id + SqlHelper.DOT_SQL);
        }

        /// <summary>Gets the arguments to pass to the SqlCmd process.</summary>
        /// <returns>A string containing the parameters which can be passed to the SqlCmd process</returns>
        private string GetSqlCmdArguments()
        {
            return SqlHelper.GetSqlCmdArguments(BackupTask.InstanceName, BackupTask.IntegratedSecurity, BackupTask.UserName, BackupTask.Password, m_sqlFileName);
        }

        /// <summary>Moves the BAK file to its destination.  If a BAK file with the same already file exists it is deleted first. The BAK file name is stored in a member variable.</summary>
        private void MoveBakToDestinationFolder()
        {
            // The full backup file is required; its absence aborts the run with the folder and
            // account in the message.
            if (!File.Exists(m_tempBak))
            {
                string bakFileName = Path.GetFileName(m_tempBak);
                string message = string.Format(StringsBtb.BakFileNotFoundError, bakFileName, m_instanceBackupFolder, Environment.UserDomainName, Environment.UserName);
                throw new FileNotFoundException(message, m_tempBak);
            }

            // create the destination directory (if it already exists nothing will happen)
            Directory.CreateDirectory(BackupTask.DestinationFolder);

            string fileName = Path.GetFileName(m_tempBak); // the full path is not needed
            fileName = Path.Combine(BackupTask.DestinationFolder, fileName);

            // in case there's already a file with the same name, delete it first, otherwise the call to File.Move will fail
            if (File.Exists(fileName))
                File.Delete(fileName);

            File.Move(m_tempBak, fileName);

            DestinationBakFileName = fileName;

            string message2 = string.Format(StringsBtb.BakFileMovedTo, BackupTask.DestinationFolder);
            AppendToOutput(message2);
        }

        /// <summary>Moves the TRN file to its destination.  If a TRN file with the same already file exists it is deleted first. The TRN file name is stored in a member variable.</summary>
        private void MoveTrnToDestinationFolder()
        {
            // The log backup is optional, so a missing TRN file is skipped quietly.
            if (!File.Exists(m_tempTrn))
                return;

            // create the destination directory (if it already exists nothing will happen)
            Directory.CreateDirectory(BackupTask.DestinationFolder);

            string fileName = Path.GetFileName(m_tempTrn); // the full path is not needed
            fileName = Path.Combine(BackupTask.DestinationFolder, fileName);

            // in case there's already a file with the same name, delete it first, otherwise the call to File.Move will fail
            if (File.Exists(fileName))
                File.Delete(fileName);

            File.Move(m_tempTrn, fileName);

            DestinationTrnFileName = fileName;

            string message = string.Format(StringsBtb.TrnFileMovedTo, BackupTask.DestinationFolder);
            AppendToOutput(message);
        }

        /// <summary>Tries to detect if the folder is empty (no BAK or TRN files present) and in that's the case it deletes the folder.</summary>
        private void TryDeleteInstanceBackupFolderIfEmpty()
        {
            try
            {
                // Includes subfolders, so a folder with any file at any depth is kept.
                string[] fileNames = Directory.GetFiles(m_instanceBackupFolder, "*.*", SearchOption.AllDirectories);

                if (fileNames == null || fileNames.Length == 0)
                    Directory.Delete(m_instanceBackupFolder);
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
            }
        }

        /// <summary>Tries to compress the BAK and TRN files in one ZIP or 7z archive.</summary>
        private void TryCompressBakAndTrn()
        {
            if (BackupTask.CompressionType == CompressionType.None)
                return;

            SetDestinationZipFileName();

            try
            {
                // DestinationBakFileName is set only by a successful move.
                if (!File.Exists(DestinationBakFileName))
                    return;

                var process = new Process();
                var startInfo = process.StartInfo;
                startInfo.FileName = "7za.exe";
                startInfo.Arguments = Get7zaArguments();
                startInfo.WorkingDirectory = BackupTask.DestinationFolder;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                var stopWatch = new Stopwatch();
                stopWatch.Start();

                process.Start();

                // Reading to the end before WaitForExit avoids blocking on a full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();

                stopWatch.Stop();

                if (!File.Exists(DestinationZipFileName))
                {
                    m_result = BackupResult.CompressionError;
                    AppendToOutput(output);
                    return;
                }

                // If FileInfo creation fails, fileInfo stays null and the next uses throw into the
                // outer catch, giving a compression error.
                FileInfo fileInfo = null;

                try
                {
                    fileInfo = new FileInfo(DestinationZipFileName);
                }
                catch (Exception ex)
                {
                    AppendToOutput(ex);
                }

                Process7ZipOutput(output, stopWatch.ElapsedMilliseconds, fileInfo);

                // An empty archive counts as failure, so the originals are kept.
                if (fileInfo.Length == 0)
                {
                    m_result = BackupResult.CompressionError;
                    return;
                }

                // delete the original files
                File.Delete(DestinationBakFileName);
                if (!string.IsNullOrEmpty(DestinationTrnFileName))
                    File.Delete(DestinationTrnFileName);
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
                m_result = BackupResult.CompressionError;
            }
        }

        private void Process7ZipOutput(string output, long elapsedMilliseconds, FileInfo fileInfo)
        {
            // A run shorter than a millisecond gives zero seconds and an infinite speed.
            double seconds = elapsedMilliseconds / 1000.0;
            // Speed is archive size in MB per second, e.g. 10485760 bytes in 2 s is 5 MB/s.
            double speed = (fileInfo.Length / seconds / 1024.0 / 1024.0);
            string successMessage = string.Format(StringsBtb.ArchiveCreatedSuccessfully, seconds, speed);

            // Strips the 7-Zip banner and replaces its success line with the timing message.
            output = output.Replace("7-Zip (A) 9.20  Copyright (c) 1999-2010 Igor Pavlov  2010-11-18", string.Empty)
                           .Replace("Scanning", string.Empty)
                           .Replace("Everything is Ok", successMessage)
                           ;
            output = output.Trim();
            
            AppendToOutput(output);

            // Called before the originals are deleted, so their sizes can still be read.
            TryOutputCompressionRatio();
        }
        
        /// <summary>Tries to calculate the compression ratio and write it to the messages output.</summary>
        private void TryOutputCompressionRatio()
        {
            try
            {
                var bakFileInfo = new FileInfo(DestinationBakFileName);
                long originalLength = bakFileInfo.Length;
                if (File.Exists(DestinationTrnFileName))
                {
                    var trnFileInfo = new FileInfo(DestinationTrnFileName);
                    originalLength += trnFileInfo.Length;
                }


                var zipFileInfo = new FileInfo(DestinationZipFileName);

                // convert to MB using 1024 * 1024
                double mbOriginalFiles = originalLength / 1024.0 / 1024.0;
                double mbCompressedFile = zipFileInfo.Length / 1024.0 / 1024.0;
                // Archive size as a percentage of the originals, e.g. 25 MB from 100 MB gives 25.
                double compressRatio = mbCompressedFile / mbOriginalFiles * 100.0;

                string text = string.Format(StringsBtb.ReportCompression, mbOriginalFiles, mbCompressedFile, compressRatio);

                AppendToOutput(text);
            }
            catch
            {
            }
        }

        /// <summary>Sets the ZIP file name in a member variable.</summary>
        private void SetDestinationZipFileName()
        {
            // The archive sits beside the BAK with only the extension changed.
            DestinationZipFileName = Path.ChangeExtension(DestinationBakFileName, BackupTask.CompressionType.GetExtension());
        }

        /// <summary>Gets the arguments to pass to the 7za process.</summary>
        /// <returns>A string containing the parameters which can be passed to the 7za process</returns>
        private string Get7zaArguments()
        {
            // "a" adds to the archive, -mx=9 is maximum compression and -y answers yes to all
            // prompts.
            string arguments = string.Format("a -mx=9 -y \"{0}\" \"{1}\"", DestinationZipFileName, DestinationBakFileName);
            if (File.Exists(DestinationTrnFileName))
                arguments += string.Format(" \"{0}\"", DestinationTrnFileName);
            return arguments;
        }

        /// <summary>Tries to delete old backups based on the current backup task settings.</summary>
        private void TryDeleteOldBackups()
        {
            // Zero days turns the clean-up off.
            if (BackupTask.DeleteBackupsOlderThanXDays == 0)
                return;

            try
            {
                var fileNames = GetBackupFileNames();
                var latestUptoDate = DateTime.Now.AddDays(-BackupTask.DeleteBackupsOlderThanXDays);

                foreach (var fileName in fileNames)

                {
                    var fileInfo = new FileInfo(fileName);

                    // Files are judged by last write time, not by the timestamp in their names.
                    if (fileInfo.LastWriteTime < latestUptoDate)
                    {
                        File.Delete(fileName);
                        var text = string.Format(StringsBtb.OldBackupFileDeleted, fileInfo.Name);
                        AppendToOutput(text);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
                // Flags value; it replaces any earlier result here rather than combining with it.
                m_result = BackupResult.DeleteOldBackupsError;
            }
        }

        /// <summary>Gets a sorted list of the backup files in the destination folder.</summary>
        /// <returns>A sorted the backup files in the destination folder</returns>
        private List<string> GetBackupFileNames()
        {
            string destinationFolder = BackupTask.DestinationFolder;

            var fileNames = new List<string>();
            // Every file of these types in the destination is a candidate, not just this task's.
            fileNames.AddRange(Directory.GetFiles(destinationFolder, "*.bak"));
            fileNames.AddRange(Directory.GetFiles(destinationFolder, "*.trn"));
            fileNames.AddRange(Directory.GetFiles(destinationFolder, "*.7z" ));
            fileNames.AddRange(Directory.GetFiles(destinationFolder, "*.zip"));
            fileNames.Sort();
            return fileNames;
        }

        /// <summary>Tries to save the log items </summary>
        private void TrySaveLogItems()
        {
            try
            {
                BackupLogItem backupLogItem = m_logItems.AddNew();
                // Trimmed so the log does not start with the leading newlines AppendToOutput adds.
                Output = Output.Trim();
                backupLogItem.Output = Output;
                backupLogItem.Result = m_result;
                // Purged before saving so the file keeps only the last six months.
                m_logItems.PurgeOldItems();
                m_logItems = m_logItems.Save();
            }
            catch (Exception ex)
            {
                AppendToOutput(ex);
            }
        }

        /// <summary>Appends a new line to the output text.</summary>
        private void AppendToOutput()
        {
            // Raises no OutputChanged, so listeners see the line break with the next message.
            Output += Environment.NewLine;
        }

        /// <summary>Appends the exception to the output text.</summary>
        /// <param name="ex"></param>
        private void AppendToOutput(Exception ex)
        {
            Output += Environment.NewLine;
            Output += ex.ToString();
            OnOutputChanged();
        }

        /// <summary>Appends a string to the output text.</summary>
        /// <param name="value"></param>
        private void AppendToOutput(string value)
        {
            Output += Environment.NewLine;
            Output += value;
            OnOutputChanged();
        }
        #endregion
    }
}
