/*
 * Runs backup and restore end to end against the shared fixture. Each test makes database files
 * through the fixture and saves a BackupTask aimed at a fresh folder. It then runs BackupCreator,
 * BackupRestorer or one of their workers and checks the files left behind, the captured Output
 * text and the BackupLogItems stored for the task. All classes in the BakTracker collection share
 * one fixture, hence one server process and one temporary root. So each test uses its own database
 * name and folder. The 7za found on PATH both lists the archive contents and builds the test
 * archive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RalnoVel.BakTracker.Business;
using Xunit;

namespace RalnoVel.BakTracker.Tests
{
    /// <summary>The branches of a backup run and of a restore.</summary>
    [Collection("BakTracker")]
    public class BackupTests
    {
        private readonly BakTrackerFixture m_fixture;

        public BackupTests(BakTrackerFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// BackupCreator receives only the task's Id, so a setting changed on the object counts
        /// only once it has been saved, which is why tests call Save before Backup.
        /// </summary>
        private static BackupCreator Backup(BackupTask task)
        {
            var creator = new BackupCreator(task.Id);
            creator.CreateBackup();
            return creator;
        }

        /// <summary>
        /// Names are sorted so that assertions can compare them with a fixed array in a known
        /// order.
        /// </summary>
        private static string[] FileNames(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void MissingDatabaseIsADatabaseErrorAndMovesNothing()
        {
            var destination = m_fixture.NewFolder();
            // MakeDatabase is not called for Nowhere, so the server has no data file for it.
            var task = m_fixture.SaveTask("Nowhere", destination, CompressionType.SevenZip);

            // A database error must leave the destination empty and log exactly one entry.
            Assert.Contains("Msg 911", Backup(task).Output);
            Assert.Empty(FileNames(destination));
            Assert.Equal(BackupResult.DatabaseError, Assert.Single(BackupLogItems.GetBackupLogItems(task)).Result);
        }

        [Fact]
        public void DatabaseWithoutLogIsATransactionLogErrorAndKeepsTheBak()
        {
            // Passing false writes no _log.ldf, so the full backup can succeed while the
            // transaction log step fails.
            m_fixture.MakeDatabase("Simple", false);
            var destination = m_fixture.NewFolder();
            var task = m_fixture.SaveTask("Simple", destination);
            // With no timestamp appended, the output names are fixed, such as Simple full
            // backup.bak.
            task.AppendTimestamp = false;
            task = task.Save();

            var creator = Backup(task);

            Assert.Equal(new[] { "Simple full backup.bak" }, FileNames(destination));
            // No .trn file is produced when the log step fails, so the bak is the only file moved.
            Assert.Null(creator.DestinationTrnFileName);
            Assert.Contains(string.Format(StringsBtb.BakFileMovedTo, destination), creator.Output);
            Assert.Equal(BackupResult.TransactionLogError, Assert.Single(BackupLogItems.GetBackupLogItems(task)).Result);
        }

        [Fact]
        public void ZipArchiveReplacesBakAndTrn()
        {
            m_fixture.MakeDatabase("Zipped");
            var destination = m_fixture.NewFolder();
            // With Zip compression one archive holding both the .bak and the .trn is expected, and
            // no loose files.
            var task = m_fixture.SaveTask("Zipped", destination, CompressionType.Zip);
            task.AppendTimestamp = false;
            task = task.Save();

            var creator = Backup(task);

            Assert.Equal(new[] { "Zipped full backup.zip" }, FileNames(destination));
            Assert.Contains("Archive created successfully", creator.Output);
            // The whole listing is read before the asserts check it for both entry names.
            var list = Process.Start(new ProcessStartInfo("7za", "l \"" + creator.DestinationZipFileName + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var listing = list.StandardOutput.ReadToEnd();
            Assert.Contains("Zipped full backup.bak", listing);
            Assert.Contains("Zipped transaction log.trn", listing);
        }

        [Fact]
        public void BackupsOlderThanTheDaysAreDeletedAndNewerKept()
        {
            m_fixture.MakeDatabase("Aged");
            var destination = m_fixture.NewFolder();
            // The backups are aged 10 and 4 days against a limit of 5: old.bak (10 > 5) must go
            // and recent.zip (4 < 5) must stay.
            File.WriteAllText(Path.Combine(destination, "old.bak"), "old");
            File.SetLastWriteTime(Path.Combine(destination, "old.bak"), DateTime.Now.AddDays(-10));
            File.WriteAllText(Path.Combine(destination, "recent.zip"), "recent");
            File.SetLastWriteTime(Path.Combine(destination, "recent.zip"), DateTime.Now.AddDays(-4));
            var task = m_fixture.SaveTask("Aged", destination);
            task.DeleteBackupsOlderThanXDays = 5;
            task = task.Save();

            var creator = Backup(task);

            // Timestamps are on here, so the new names come from the creator and not from
            // literals.
            Assert.Equal(new[] { Path.GetFileName(creator.DestinationBakFileName), Path.GetFileName(creator.DestinationTrnFileName), "recent.zip" }, FileNames(destination));
            Assert.Contains(string.Format(StringsBtb.OldBackupFileDeleted, "old.bak"), creator.Output);
            Assert.Equal(BackupResult.Success, Assert.Single(BackupLogItems.GetBackupLogItems(task)).Result);
        }

        [Fact]
        public void WorkerReportsOutputAndTheLogKeepsSixMonths()
        {
            m_fixture.MakeDatabase("Reported");
            var task = m_fixture.SaveTask("Reported", m_fixture.NewFolder());
            var log = BackupLogItems.GetBackupLogItems(task);
            // An entry seven months old should be pruned and one five months old kept. After the
            // run the log holds two dates: the kept one and the new run's.
            log.AddNew().Date = DateTime.Today.AddMonths(-7);
            var kept = log.AddNew();
            kept.Date = DateTime.Today.AddMonths(-5);
            log.Save();

            var worker = new BackupCreatorWorker(task.Id);
            string reported = null;
            // Each report overwrites the variable, so the assertion sees only the last UserState
            // reported.
            worker.ProgressChanged += (sender, e) => reported = (string)e.UserState;
            // RunWorker blocks until completion. A null Error means the worker threw no exception.
            Assert.Null(BakTrackerFixture.RunWorker(worker).Error);

            Assert.Contains("BACKUP DATABASE successfully processed", reported);
            var dates = BackupLogItems.GetBackupLogItems(task).Select(i => i.Date).OrderBy(d => d).ToArray();
            Assert.Equal(2, dates.Length);
            Assert.Equal(kept.Date, dates[0]);
            Assert.True(dates[1] >= DateTime.Today);
        }

        /// <summary>
        /// Copies the backup task's settings, then sets the target database and backup file. Every
        /// restore built here has DropDatabase set.
        /// </summary>
        private RestoreTask NewRestoreTask(BackupTask task, string backupFileName, string databaseName)
        {
            var restoreTask = RestoreTask.NewRestoreTask();
            restoreTask.CopyFrom(task);
            restoreTask.DatabaseName = databaseName;
            restoreTask.BackupFileName = backupFileName;
            restoreTask.DropDatabase = true;
            return restoreTask;
        }

        [Fact]
        public void RestoreFromBakDropsAnExistingDatabase()
        {
            var data = m_fixture.MakeDatabase("Plain");
            var task = m_fixture.SaveTask("Plain", m_fixture.NewFolder());
            // The Plain backup is restored under a new name, Plain_copy.
            var restoreTask = NewRestoreTask(task, Backup(task).DestinationBakFileName, "Plain_copy");

            // The first restore finds no Plain_copy and prints no rollback message. The second
            // runs while Plain_copy exists and is expected to print it.
            var restorer = new BackupRestorer(restoreTask);
            restorer.RestoreBackup();
            Assert.DoesNotContain("Nonqualified transactions are being rolled back", restorer.Output);
            restorer = new BackupRestorer(restoreTask);
            restorer.RestoreBackup();
            Assert.Contains("Nonqualified transactions are being rolled back", restorer.Output);

            // The restored data file must equal, byte for byte, the random bytes MakeDatabase
            // wrote for Plain.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_fixture.DataFolder, "Plain_copy.mdf")));
        }

        [Fact]
        public void ArchiveWithoutBakIsAnError()
        {
            var folder = m_fixture.NewFolder();
            var archive = Path.Combine(folder, "notes.zip");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no backup here");
            // Builds a zip holding only a text file and waits for 7za to exit, so the archive is
            // complete before the restore reads it.
            Process.Start(new ProcessStartInfo("7za", "a \"" + archive + "\" \"" + Path.Combine(folder, "notes.txt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            var task = m_fixture.SaveTask("Notes", folder);

            var worker = new BackupRestorerWorker(NewRestoreTask(task, archive, "Notes"));
            // An exception thrown inside the worker comes back as the completion's Error instead
            // of propagating to the test.
            var error = BakTrackerFixture.RunWorker(worker).Error;

            Assert.IsType<ArgumentException>(error);
            Assert.Equal(string.Format(StringsBtb.ArchiveDoesNotContainBak, archive), error.Message);
        }
    }
}
