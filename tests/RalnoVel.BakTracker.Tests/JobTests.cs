/*
 * Exercises each job of the backup library end to end against a shared BakTrackerFixture that
 * xUnit injects. The jobs covered are creating and validating tasks, saving and reloading their
 * XML files, listing them with their last run, and deleting them. They also include registering
 * Windows scheduled tasks, running backups and restores, reading log files, querying SqlHelper and
 * listing display choices. The "BakTracker" collection gives every test the same SQL instance,
 * folders and scheduler, and xUnit runs collection members one after another. Most tests create
 * their own task and destination folder through the fixture so that files and registrations do not
 * collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Csla.Rules;
using Microsoft.Win32.TaskScheduler;
using RalnoVel.BakTracker.Business;
using Softbiz.Business;
using Xunit;

namespace RalnoVel.BakTracker.Tests
{
    /// <summary>One test for each job of the library, through its public calls.</summary>
    [Collection("BakTracker")]
    public class JobTests
    {
        /// <summary>
        /// Shared collection fixture: xUnit hands the same object to every class in the
        /// "BakTracker" collection, so databases and folders it makes persist across tests.
        /// </summary>
        private readonly BakTrackerFixture m_fixture;

        public JobTests(BakTrackerFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void NewBackupTaskTakesTheFirstInstalledInstance()
        {
            var task = BackupTask.NewBackupTask();

            Assert.NotEqual(Guid.Empty, task.Id);
            // A new task takes the first name TryGetInstanceNames returns and appends
            // ".CadTracker" to form its name; for an instance "SQLEXPRESS" the expected name is
            // "SQLEXPRESS.CadTracker".
            Assert.Equal(SqlHelper.TryGetInstanceNames()[0], task.InstanceName);
            Assert.Equal(task.InstanceName + ".CadTracker", task.Name);
            // The defaults alone satisfy every rule, so a fresh task is valid without edits.
            Assert.True(task.IsValid);
        }

        [Fact]
        public void ValidationReportsBrokenRulesAtOnce()
        {
            var restoreTask = RestoreTask.NewRestoreTask();
            // Rules run on creation: a new restore task already reports exactly one broken rule,
            // for BackupFileName, before any property is set.
            Assert.Equal(new[] { "BackupFileName" }, restoreTask.BrokenRulesCollection.Select(r => r.Property));

            var task = BackupTask.NewBackupTask();
            // Setting an unknown instance reruns its rule at once; the description is the
            // InstanceDoesNotExist format filled with that name.
            task.InstanceName = "Missing";
            var rule = Assert.Single(task.BrokenRulesCollection);
            Assert.Equal("InstanceName", rule.Property);
            Assert.Equal(string.Format(StringsBtb.InstanceDoesNotExist, "Missing"), rule.Description);
            // Save on an invalid object throws Csla's ValidationException.
            Assert.Throws<ValidationException>(() => task.Save());
        }

        [Fact]
        public void SavedTaskLoadsBackTrimmed()
        {
            var task = BackupTask.NewBackupTask();
            task.InstanceName = BakTrackerFixture.INSTANCE;
            // Padded values check that saving trims the database name, the task name and the
            // password.
            task.DatabaseName = " Sales ";
            task.Name = " Nightly ";
            task.StartTime = new DateTime(2000, 1, 1, 22, 30, 0);
            task.CompressionType = CompressionType.Zip;
            task.ScheduleFrequency = ScheduleFrequency.Every2Hours;
            task.MaxNumberOfBackupsPerDay = 3;
            task.DeleteBackupsOlderThanXDays = 7;
            task.AppendTimestamp = false;
            task.Password = " Secret1 ";
            // Save returns the saved object, and the local variable is replaced because later
            // lines need its state after saving.
            task = task.Save();

            // Task files sit in a vendor subfolder under XDG_CONFIG_HOME, one file per task, named
            // by its Id with an .xml extension.
            var folder = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), @"TeldaLin Software\BakTracker");
            var fileName = Path.Combine(folder, task.Id + ".xml");
            // The password is not written to the file as plain text.
            Assert.DoesNotContain("Secret1", File.ReadAllText(fileName));
            var loaded = BackupTask.GetBackupTask(task.Id);
            Assert.False(loaded.IsNew);
            // Round trip: Name, DatabaseName and Password come back trimmed, every other property
            // keeps the value it was set to, and a loaded task is not new.
            Assert.Equal(new object[] { "Nightly", "Sales", BakTrackerFixture.INSTANCE, task.StartTime, CompressionType.Zip, ScheduleFrequency.Every2Hours, 3, 7, false, "Secret1" },
                new object[] { loaded.Name, loaded.DatabaseName, loaded.InstanceName, loaded.StartTime, loaded.CompressionType, loaded.ScheduleFrequency, loaded.MaxNumberOfBackupsPerDay, loaded.DeleteBackupsOlderThanXDays, loaded.AppendTimestamp, loaded.Password });

            // A task file written before passwords were encrypted still loads its plain password.
            File.WriteAllText(fileName, Regex.Replace(File.ReadAllText(fileName), "<Password>.*</Password>", "<Password>Plain1</Password>"));
            Assert.Equal("Plain1", BackupTask.GetBackupTask(task.Id).Password);
        }

        [Fact]
        public void ListShowsEachTaskWithItsLastRun()
        {
            var never = m_fixture.SaveTask("ListNever", m_fixture.NewFolder());
            var ran = m_fixture.SaveTask("ListRan", m_fixture.NewFolder());
            var log = BackupLogItems.GetBackupLogItems(ran);
            // Two entries are added, one dated two days back and a second that keeps its own date
            // and records a CompressionError; the list must report that second entry.
            log.AddNew().Date = DateTime.Now.AddDays(-2);
            var last = log.AddNew();
            last.Result = BackupResult.CompressionError;
            log.Save();

            var list = BackupTaskList.GetList();
            // A task with no log shows a null date and the Never text as its result.
            Assert.Null(list.GetBackupTaskInfo(never.Id).LastRunDate);
            Assert.Equal(StringsBtb.Never, list.GetBackupTaskInfo(never.Id).LastRunResult);
            Assert.Equal(last.Date, list.GetBackupTaskInfo(ran.Id).LastRunDate);
            Assert.Equal(StringsBtb.CompressionError, list.GetBackupTaskInfo(ran.Id).LastRunResult);
            // The list is read-only, so removal throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => list.RemoveAt(0));
        }

        [Fact]
        public void DeleteRemovesTheTaskItsLogAndItsScheduledTask()
        {
            var task = m_fixture.SaveTask("Deleted", m_fixture.NewFolder());
            // Registering first gives the delete a scheduler entry to remove.
            task.CreateOrUpdateScheduledTask();
            var log = BackupLogItems.GetBackupLogItems(task);
            log.AddNew();
            log.Save();

            BackupTask.DeleteBackupTask(task.Id);

            Assert.False(File.Exists(task.FileName));
            Assert.False(File.Exists(log.FileName));
            // DeleteScheduledTask returns false here because DeleteBackupTask already removed the
            // registration.
            Assert.False(task.DeleteScheduledTask());
        }

        [Fact]
        public void ScheduledTaskStartsTheProgramDailyWithTheId()
        {
            var task = m_fixture.SaveTask("Scheduled", m_fixture.NewFolder());
            task.StartTime = new DateTime(1999, 5, 5, 6, 15, 0);
            task.CreateOrUpdateScheduledTask();

            using (var taskService = new TaskService())
            {
                var scheduled = taskService.RootFolder.GetTasks(null).Single(t => t.Name == task.ScheduledTaskName);
                // The registration name is "BakTracker - {Name} ({Id})"; the Id in parentheses
                // tells tasks with equal names apart.
                Assert.Equal(string.Format("BakTracker - {0} ({1})", task.Name, task.Id), scheduled.Name);
                var trigger = (DailyTrigger)Assert.Single(scheduled.Definition.Triggers);
                // Only the time of day is used: the 1999 date is dropped and the trigger starts
                // today at 6:15, which is Today plus 6.25 hours.
                Assert.Equal(DateTime.Today.AddHours(6.25), trigger.StartBoundary);
                // This task's daily trigger has a zero repetition interval, so it fires once a
                // day.
                Assert.Equal(TimeSpan.Zero, trigger.Repetition.Interval);
                var action = (ExecAction)Assert.Single(scheduled.Definition.Actions);
                // The action runs the program in the test's base directory and passes the task Id
                // as its only argument.
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalnoVel.BakTracker.exe"), action.Path);
                Assert.Equal(task.Id.ToString(), action.Arguments);
            }
        }

        [Fact]
        public void StartBacksUpCompressesAndLogs()
        {
            m_fixture.MakeDatabase("Orders");
            var destination = m_fixture.NewFolder();
            var task = m_fixture.SaveTask("Orders", destination, CompressionType.SevenZip);

            string output;
            // RunStart launches the program with the Id and returns its exit code, with the
            // console text in output; 0 is expected on success.
            Assert.Equal(0, m_fixture.RunStart(task.Id.ToString(), out output));

            Assert.Contains("BACKUP DATABASE successfully processed", output);
            Assert.Contains("BACKUP LOG successfully processed", output);
            // The one archive is named with the database, a yyyy-MM-dd HH.mm.ss timestamp using
            // dots in the time, the words "full backup" and the SevenZip extension .7z.
            Assert.Matches(@"/Orders \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d full backup\.7z$", Assert.Single(Directory.GetFiles(destination)));
            var item = Assert.Single(BackupLogItems.GetBackupLogItems(task));
            Assert.Equal(BackupResult.Success, item.Result);
            // The log entry keeps the whole console output, trimmed.
            Assert.Equal(output.Trim(), item.Output);

            // An argument that is not a task Id yields exit code 2 and text starting with "Usage".
            Assert.Equal(2, m_fixture.RunStart("x", out output));
            Assert.StartsWith("Usage", output);
        }

        [Fact]
        public void LogItemsReadBackFromTheTaskFile()
        {
            var task = m_fixture.SaveTask("Logged", m_fixture.NewFolder());
            var log = BackupLogItems.GetBackupLogItems(task);
            var item = log.AddNew();
            // The output mixes Environment.NewLine with a bare \n, so the one-line view must turn
            // both kinds of break into single spaces.
            item.Output = "one" + Environment.NewLine + "two\nthree";
            item.Result = BackupResult.TransactionLogError;
            var earlier = log.AddNew();
            earlier.Date = item.Date.AddHours(-1);
            log.Save();

            // Reading by file name rather than by task shows the entries come back from disk.
            var read = BackupLogItems.GetBackupLogItems(task.FileName);
            var readItem = read.GetBackupLogItem(item.Date);
            Assert.Equal(2, read.Count);
            Assert.Equal(new object[] { item.Output, "one two three", BackupResult.TransactionLogError },
                new object[] { readItem.Output, readItem.OutputOneLine, readItem.Result });
            // The earlier entry's ResultSort compares below the later entry's.
            Assert.True(read.GetBackupLogItem(earlier.Date).ResultSort.CompareTo(readItem.ResultSort) < 0);
        }

        [Fact]
        public void RestoreExtractsTheArchiveIntoTheDataFolder()
        {
            var data = m_fixture.MakeDatabase("Stock");
            var task = m_fixture.SaveTask("Stock", m_fixture.NewFolder(), CompressionType.SevenZip);
            // BackupCreator runs the backup in process and exposes the path of the archive it
            // wrote.
            var creator = new BackupCreator(task.Id);
            creator.CreateBackup();

            var restoreTask = RestoreTask.NewRestoreTask();
            // The restore starts from the backup task's settings and changes only the target
            // database, the archive and the drop flag.
            restoreTask.CopyFrom(task);
            restoreTask.DatabaseName = "Stock_restored";
            restoreTask.BackupFileName = creator.DestinationZipFileName;
            restoreTask.DropDatabase = true;
            var worker = new BackupRestorerWorker(restoreTask);
            // RunWorker drives the background worker to completion; a null Error means the restore
            // raised no exception.
            Assert.Null(BakTrackerFixture.RunWorker(worker).Error);

            Assert.Contains("RESTORE DATABASE successfully processed", worker.BackupRestorer.Output);
            // The restored data file matches the original byte for byte, is named after the new
            // database, and a matching _log.ldf file is created in the data folder.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_fixture.DataFolder, "Stock_restored.mdf")));
            Assert.True(File.Exists(Path.Combine(m_fixture.DataFolder, "Stock_restored_log.ldf")));
        }

        [Fact]
        public void SqlHelperFindsTheInstanceAndItsDatabases()
        {
            m_fixture.MakeDatabase("Lookup");
            // Connection string to master through SQL login sa, where the server "." is the local
            // machine.
            var master = DatabaseHelper.FormatConnectionString(".", BakTrackerFixture.INSTANCE, "master", false, "sa", "secret");

            // Instance lookup ignores case.
            Assert.True(SqlHelper.InstanceNameExists(BakTrackerFixture.INSTANCE.ToLower()));
            Assert.False(SqlHelper.InstanceNameExists("Missing"));
            Assert.Contains("Lookup", SqlHelper.GetDatabaseNames(master));
            Assert.True(SqlHelper.DatabaseExists(master, "Lookup"));
            Assert.Equal(m_fixture.InstanceFolder, SqlHelper.GetInstanceFolder(BakTrackerFixture.INSTANCE));
            Assert.Equal(m_fixture.DataFolder, SqlHelper.GetInstanceDataFolder(BakTrackerFixture.INSTANCE));
            // The default backup folder is "C:\BakTracker-" followed by the instance name.
            Assert.Equal(@"C:\BakTracker-" + BakTrackerFixture.INSTANCE, SqlHelper.GetInstanceBackupFolder(BakTrackerFixture.INSTANCE));
            Assert.True(File.Exists(SqlHelper.GetSqlCmdPath()));
            // For a SQL login the arguments are -S with the quoted ".\instance", -U and -P with
            // the quoted user and password, and -i with the quoted script file.
            Assert.Equal("-S \".\\A\" -U \"sa\" -P \"x\" -i \"f.sql\"", SqlHelper.GetSqlCmdArguments("A", false, "sa", "x", "f.sql"));
        }

        [Fact]
        public void ChoiceListsHaveAFriendlyNameForEachValue()
        {
            // Each enum's GetList gives display strings in a fixed order, and index 1 of the
            // frequency list maps back to Every2Hours.
            Assert.Equal(new[] { StringsBtb.Success, StringsBtb.Error, StringsBtb.DatabaseError, StringsBtb.TransactionLogError, StringsBtb.DeleteOldBackupsError, StringsBtb.CompressionError },
                BackupResult.Success.GetList().Select(i => i.Display));
            Assert.Equal(new[] { "Don't compress", "7-Zip (recommended)", "Zip" }, CompressionType.None.GetList().Select(i => i.Display));
            Assert.Equal(new[] { "Every hour", "Every 2 hours", "Every day" }, ScheduleFrequency.EveryDay.GetList().Select(i => i.Display));
            Assert.Equal(ScheduleFrequency.Every2Hours, ScheduleFrequency.EveryDay.GetList()[1].Value);
            Assert.Equal(".7z", CompressionType.SevenZip.GetExtension());
            Assert.Equal("BakTracker", StringsBtb.BakTracker);
        }
    }
}
