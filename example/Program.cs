/*
 * Builds a backup task from the arguments, validates, saves and schedules it, then starts its
 * registered action by hand and waits for it. It then lists all tasks and this task's log,
 * restores the newest .7z archive into <database>_restored, and deletes the task. A wrong argument
 * count returns 2, and broken rules return 1 before anything is saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using RalnoVel.BakTracker.Business;

namespace Example
{
    /// <summary>
    /// Backs up a database with a scheduled BakTracker task, then restores the archive as
    /// &lt;database&gt;_restored. Usage: Example.exe &lt;instance name&gt; &lt;database name&gt; &lt;destination folder&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Example.exe <instance name> <database name> <destination folder>");
                return 2;
            }

            var task = BackupTask.NewBackupTask();
            task.InstanceName = args[0];
            task.DatabaseName = args[1];
            task.GenerateName();
            task.CompressionType = CompressionType.SevenZip;
            // GetFullPath resolves a relative folder against the current directory, so the stored
            // path does not depend on the directory the scheduled process later starts in.
            task.DestinationFolder = Path.GetFullPath(args[2]);
            Console.WriteLine("Databases: " + string.Join(", ", SqlHelper.GetDatabaseNames(task.ConnectionStringMaster)));
            if (!task.IsValid)
            {
                foreach (var rule in task.BrokenRulesCollection)
                    Console.WriteLine("Broken rule: {0}: {1}", rule.Property, rule.Description);
                return 1;
            }
            // Save hands back the saved object, so the variable is replaced before the scheduled
            // task is built from it.
            task = task.Save();
            task.CreateOrUpdateScheduledTask();
            Console.WriteLine("Saved and scheduled: " + task.ScheduledTaskName);

            // The scheduler's part: start the registered action.
            using (var taskService = new TaskService())
            {
                // Single throws unless exactly one task in the root folder has this name, and only
                // the first action of that task is run.
                var action = (ExecAction)taskService.RootFolder.GetTasks(null)
                    .Single(t => t.Name == task.ScheduledTaskName).Definition.Actions[0];
                Console.WriteLine("Running: {0} {1}", action.Path, action.Arguments);
                // With UseShellExecute false the action's path is started directly as an
                // executable, and WaitForExit keeps the listings below from running until the
                // process ends.
                var process = Process.Start(new ProcessStartInfo(action.Path, action.Arguments) { UseShellExecute = false });
                process.WaitForExit();
            }

            foreach (var info in BackupTaskList.GetList())
                Console.WriteLine("Task {0}: last run {1}, {2}", info.Name, info.LastRunDate, info.LastRunResult);
            foreach (var item in BackupLogItems.GetBackupLogItems(task))
                Console.WriteLine("Log {0}: {1}: {2}", item.Date, item.Result.GetFriendlyName(), item.OutputOneLine);

            var restoreTask = RestoreTask.NewRestoreTask();
            restoreTask.CopyFrom(task);
            restoreTask.DatabaseName = task.DatabaseName + "_restored";
            // Picks the archive with the latest write time, and Last throws when the folder holds
            // no .7z file.
            restoreTask.BackupFileName = Directory.GetFiles(task.DestinationFolder, "*.7z").OrderBy(File.GetLastWriteTime).Last();
            restoreTask.DropDatabase = true;
            var worker = new BackupRestorerWorker(restoreTask);
            // Main blocks on the event until RunWorkerCompleted fires, so Output is read only
            // after the restore has finished.
            var completed = new ManualResetEvent(false);
            worker.RunWorkerCompleted += (sender, e) => completed.Set();
            worker.RunWorkerAsync();
            completed.WaitOne();
            Console.WriteLine("Restored {0} as {1}:{2}", restoreTask.BackupFileName, restoreTask.DatabaseName, worker.BackupRestorer.Output);

            BackupTask.DeleteBackupTask(task.Id);
            Console.WriteLine("Deleted the task; tasks left: " + BackupTaskList.GetList().Count);
            return 0;
        }
    }
}
