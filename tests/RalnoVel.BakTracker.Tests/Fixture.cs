/*
 * Builds one shared environment for the BakTracker test collection. It makes a unique temporary
 * root, points the config and data directories into it, and puts the stubs folder first on PATH.
 * It then starts SqlServer.exe under mono for one instance. Environment variables and the current
 * directory are set before any process starts because child processes inherit them. Tests use
 * NewFolder, MakeDatabase and SaveTask to arrange inputs, RunWorker to wait for background workers
 * and RunStart to run the program as a process. Dispose kills the server and leaves the root on
 * disk.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RalnoVel.BakTracker.Business;
using Xunit;

namespace RalnoVel.BakTracker.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in as the README does, on a temporary instance folder, with the
    /// application data, the scheduled tasks and the working folder in a temporary folder too.
    /// </summary>
    public sealed class BakTrackerFixture : IDisposable
    {
        /// <summary>
        /// One instance name is passed to the script and the server and set on every saved task.
        /// </summary>
        public const string INSTANCE = "BTTEST";

        private readonly Process m_server;
        /// <summary>
        /// Pre-incremented in NewFolder, so the first call yields folder1, the next folder2.
        /// </summary>
        private int m_folders;

        public BakTrackerFixture()
        {
            // The N-format GUID makes the root unique per run, so runs share no state.
            Root = Path.Combine(Path.GetTempPath(), "BakTracker.Tests-" + Guid.NewGuid().ToString("N"));
            // On Mono these variables decide where ApplicationData and LocalApplicationData point,
            // so settings and the stub's task files land under Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output folder until an ancestor holds stubs/7za.exe. The trailing
            // slash is trimmed because GetDirectoryName of a path ending in a separator returns
            // that same folder and the walk would not climb.
            while (!File.Exists(Path.Combine(stubs, "stubs", "7za.exe")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            stubs = Path.Combine(stubs, "stubs");
            // Unix PATH uses ':' separators. Prepending makes the stub programs win over any
            // installed ones.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(NewFolder());
            // The helper script must finish before the server starts.
            Start("sh", Path.Combine(stubs, "windows-paths.sh"), INSTANCE).WaitForExit();

            m_server = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), INSTANCE, InstanceFolder);
            // ReadLine blocks until the server prints its first line, so the constructor waits for
            // readiness and fails if that line lacks listening.
            Assert.Contains("listening", m_server.StandardOutput.ReadLine());
        }

        public string Root { get; private set; }
        public string InstanceFolder { get { return Path.Combine(Root, "instance"); } }
        public string DataFolder { get { return Path.Combine(InstanceFolder, "Data"); } }

        public string NewFolder()
        {
            var folder = Path.Combine(Root, "folder" + ++m_folders);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Makes a database by writing its data file, and its log file when asked.</summary>
        public byte[] MakeDatabase(string name, bool withLog = true)
        {
            // Random content lets the restore test compare bytes exactly. The log file is 3000
            // zero bytes.
            var data = new byte[20000];
            new Random().NextBytes(data);
            File.WriteAllBytes(Path.Combine(DataFolder, name + ".mdf"), data);
            if (withLog)
                File.WriteAllBytes(Path.Combine(DataFolder, name + "_log.ldf"), new byte[3000]);
            return data;
        }

        public BackupTask SaveTask(string database, string destination, CompressionType compression = CompressionType.None)
        {
            var task = BackupTask.NewBackupTask();
            task.InstanceName = INSTANCE;
            task.DatabaseName = database;
            task.GenerateName();
            task.DestinationFolder = destination;
            task.CompressionType = compression;
            return task.Save();
        }

        /// <summary>Runs RalnoVel.BakTracker.exe as the scheduled task does; returns its exit code.</summary>
        public int RunStart(string argument, out string output)
        {
            // Output is read to the end before WaitForExit, since the reverse order can deadlock
            // once the pipe buffer fills.
            var process = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalnoVel.BakTracker.exe"), argument);
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Runs the worker and returns its completion.</summary>
        public static RunWorkerCompletedEventArgs RunWorker(BackgroundWorker worker)
        {
            RunWorkerCompletedEventArgs completion = null;
            var completed = new ManualResetEvent(false);
            // The handler is attached before RunWorkerAsync so completion cannot be missed.
            // WaitOne has no timeout, so a worker that never completes hangs the test.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                completion = e;
                completed.Set();
            };
            worker.RunWorkerAsync();
            completed.WaitOne();
            return completion;
        }

        private static Process Start(string fileName, params string[] arguments)
        {
            // Each argument is wrapped in quotes, for example "a" and "b c" become "a" "b c", so
            // paths with spaces survive.
            var startInfo = new ProcessStartInfo(fileName, "\"" + string.Join("\" \"", arguments) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            return Process.Start(startInfo);
        }

        public void Dispose()
        {
            // Only the server is stopped. The temporary root is not deleted.
            m_server.Kill();
        }
    }

    /// <summary>
    /// xUnit creates one BakTrackerFixture for all classes in this collection and runs their tests
    /// one at a time.
    /// </summary>
    [CollectionDefinition("BakTracker")]
    public class BakTrackerCollection : ICollectionFixture<BakTrackerFixture> { }
}
