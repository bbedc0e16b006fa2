/*
 * Checks the rules the jobs rest on: attribute limits and required fields on BackupTask and
 * RestoreTask, and how IntegratedSecurity switches the credential rules off and back on. It also
 * covers how ScheduleFrequency resets MaxNumberOfBackupsPerDay, and how scheduler registrations
 * are replaced, repeated and deleted in bulk. The last tests cover how SqlHelper quotes sqlcmd
 * arguments and filters databases and instances. The class shares the BakTracker collection
 * fixture with JobTests, so its tests run in turn against the same SQL instance and Task
 * Scheduler.
 */
using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using RalnoVel.BakTracker.Business;
using Softbiz.Business;
using Xunit;

namespace RalnoVel.BakTracker.Tests
{
    /// <summary>The validation, scheduling and SqlHelper rules that the jobs rest on.</summary>
    [Collection("BakTracker")]
    public class RuleTests
    {
        private readonly BakTrackerFixture m_fixture;

        public RuleTests(BakTrackerFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Returns the sorted property names of the broken rules, so assertions do not depend on
        /// the order in which rules report.
        /// </summary>
        private static string[] Broken(BackupTask task)
        {
            return task.BrokenRulesCollection.Select(r => r.Property).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void BackupTaskAttributesAreRules()
        {
            var task = BackupTask.NewBackupTask();
            task.Name = " ";
            task.InstanceName = "";
            // Each value breaks its rule: Name is blank, InstanceName empty, the folder is 256
            // characters and the daily maximum is 25.
            task.DestinationFolder = new string('d', 256);
            task.MaxNumberOfBackupsPerDay = 25;
            Assert.Equal(new[] { "DestinationFolder", "InstanceName", "MaxNumberOfBackupsPerDay", "Name" }, Broken(task));
            // An empty instance breaks only the required rule; no does-not-exist message is
            // reported for it.
            Assert.DoesNotContain(task.BrokenRulesCollection, r => r.Description == string.Format(StringsBtb.InstanceDoesNotExist, ""));

            task.Name = new string('n', 100);
            task.InstanceName = BakTrackerFixture.INSTANCE;
            // At the limits everything passes: a 100-character name, a 255-character folder and 24
            // backups per day; one more name character breaks Name again.
            task.DestinationFolder = new string('d', 255);
            task.MaxNumberOfBackupsPerDay = 24;
            Assert.True(task.IsValid);
            task.Name = new string('n', 101);
            Assert.Equal(new[] { "Name" }, Broken(task));
        }

        [Fact]
        public void IntegratedSecurityRerunsUserNameAndPasswordRules()
        {
            var task = BackupTask.NewBackupTask();
            // Under SQL login, a blank user name and an empty password break both credential
            // rules.
            task.UserName = " ";
            task.Password = "";
            Assert.Equal(new[] { "Password", "UserName" }, Broken(task));
            // The required message is the StringsBiz.UserName label followed by " is required.".
            Assert.Contains(task.BrokenRulesCollection, r => r.Description == StringsBiz.UserName + " is required.");

            // Turning integrated security on clears both rules, and turning it off reports them
            // again, so changing the flag rechecks UserName and Password.
            task.IntegratedSecurity = true;
            Assert.True(task.IsValid);
            task.IntegratedSecurity = false;
            Assert.Equal(new[] { "Password", "UserName" }, Broken(task));
        }

        [Fact]
        public void RestoreTaskRules()
        {
            var task = RestoreTask.NewRestoreTask();
            task.BackupFileName = "Sales.BAK";
            Assert.True(task.IsValid);
            // Compression is read from the extension regardless of case: ".BAK" counts as not
            // compressed and ".Zip" as compressed.
            Assert.False(task.IsBackUpFileCompressed);
            task.BackupFileName = "Sales.Zip";
            Assert.True(task.IsBackUpFileCompressed);

            task.InstanceName = "Missing";
            task.DatabaseName = "";
            task.UserName = "";
            task.Password = " ";
            Assert.Equal(new[] { "DatabaseName", "InstanceName", "Password", "UserName" }, task.BrokenRulesCollection.Select(r => r.Property).OrderBy(p => p));
            task.IntegratedSecurity = true;
            // Integrated security removes only the credential rules; the unknown instance and the
            // empty database are still reported.
            Assert.Equal(new[] { "DatabaseName", "InstanceName" }, task.BrokenRulesCollection.Select(r => r.Property).OrderBy(p => p));
        }

        [Fact]
        public void EveryDayResetsTheMaximumNumberOfBackupsPerDay()
        {
            var task = BackupTask.NewBackupTask();
            task.ScheduleFrequency = ScheduleFrequency.EveryHour;
            task.MaxNumberOfBackupsPerDay = 5;
            Assert.True(task.IsScheduleFrequencyMoreThanOncePerDay);
            task.ScheduleFrequency = ScheduleFrequency.EveryDay;
            // Choosing EveryDay sets the maximum back to 0, since the task no longer runs more
            // than once a day.
            Assert.Equal(0, task.MaxNumberOfBackupsPerDay);
        }

        private static Task Scheduled(TaskService taskService, BackupTask task)
        {
            // Matching the "(Id)" suffix finds the registration whatever the task is currently
            // named.
            return taskService.RootFolder.GetTasks(null).SingleOrDefault(t => t.Name.EndsWith("(" + task.Id + ")"));
        }

        [Fact]
        public void RenamedTaskReplacesItsRegistration()
        {
            var task = m_fixture.SaveTask("Renamed", m_fixture.NewFolder());
            task.CreateOrUpdateScheduledTask();
            task.Name = "Renamed again";
            task.CreateOrUpdateScheduledTask();

            using (var taskService = new TaskService())
                Assert.Equal(task.ScheduledTaskName, Scheduled(taskService, task).Name);
        }

        [Fact]
        public void RepetitionFollowsFrequencyAndMaximumPerDay()
        {
            var hourly = m_fixture.SaveTask("Hourly", m_fixture.NewFolder());
            hourly.ScheduleFrequency = ScheduleFrequency.EveryHour;
            hourly.MaxNumberOfBackupsPerDay = 3;
            hourly.CreateOrUpdateScheduledTask();
            var twoHourly = m_fixture.SaveTask("TwoHourly", m_fixture.NewFolder());
            twoHourly.ScheduleFrequency = ScheduleFrequency.Every2Hours;
            twoHourly.MaxNumberOfBackupsPerDay = 4;
            twoHourly.CreateOrUpdateScheduledTask();
            twoHourly.MaxNumberOfBackupsPerDay = 0;
            twoHourly.CreateOrUpdateScheduledTask();

            using (var taskService = new TaskService())
            {
                var repetition = Scheduled(taskService, hourly).Definition.Triggers[0].Repetition;
                // Hourly with a maximum of 3 repeats every hour for a 3-hour duration.
                Assert.Equal(new[] { TimeSpan.FromHours(1), TimeSpan.FromHours(3) }, new[] { repetition.Interval, repetition.Duration });
                repetition = Scheduled(taskService, twoHourly).Definition.Triggers.Single().Repetition;
                // Two-hourly with its maximum reset to 0 repeats every 2 hours with a zero
                // duration, and Single shows the update replaced the trigger rather than adding
                // one.
                Assert.Equal(new[] { TimeSpan.FromHours(2), TimeSpan.Zero }, new[] { repetition.Interval, repetition.Duration });
            }
        }

        [Fact]
        public void DeleteAllScheduledTasksLeavesOtherTasks()
        {
            m_fixture.SaveTask("All", m_fixture.NewFolder()).CreateOrUpdateScheduledTask();
            using (var taskService = new TaskService())
                taskService.RootFolder.RegisterTaskDefinition("Other program (" + Guid.NewGuid() + ")", taskService.NewTask());

            // Only this program's registrations are removed; a foreign task that also ends in a
            // parenthesised Guid survives.
            BackupTask.DeleteAllScheduledTasks();

            using (var taskService = new TaskService())
                Assert.Equal("Other program", Assert.Single(taskService.RootFolder.GetTasks(null)).Name.Substring(0, 13));
        }

        [Fact]
        public void SqlCmdArgumentsQuoteAsWindowsParsesThem()
        {
            // An empty instance gives the server ".\" and the file path ends in a backslash; each
            // trailing backslash is doubled before its closing quote, as Windows argument parsing
            // requires, and -E replaces the login.
            Assert.Equal(@"-S "".\\"" -E -i ""C:\my dir\\""", SqlHelper.GetSqlCmdArguments("", true, "sa", "x", @"C:\my dir\"));
            // Inside quotes, a backslash before a quote is doubled and the quote is escaped, so
            // a\"b becomes a\\\"b; a null password and a null file give empty quotes.
            Assert.Equal(@"-S "".\A"" -U ""a\\\""b"" -P """" -i """"", SqlHelper.GetSqlCmdArguments("A", false, @"a\""b", null, null));
        }

        [Fact]
        public void SqlHelperLeavesOutSystemDatabasesAndUnknownInstances()
        {
            var master = BackupTask.NewBackupTask();
            master.InstanceName = BakTrackerFixture.INSTANCE;
            // The system databases master, tempdb, model and msdb are left out of the list.
            Assert.DoesNotContain(SqlHelper.GetDatabaseNames(master.ConnectionStringMaster), n => new[] { "master", "tempdb", "model", "msdb" }.Contains(n));
            Assert.False(SqlHelper.DatabaseExists(master.ConnectionStringMaster, "Missing"));
            // GetInstanceFolder throws a plain Exception for an unknown instance, since
            // Assert.Throws requires that exact type.
            Assert.Throws<Exception>(() => SqlHelper.GetInstanceFolder("Missing"));
        }
    }
}
