using System;
using System.Threading;
using RalnoVel.BakTracker.Business;

namespace RalnoVel.BakTracker
{
    /// <summary>
    /// Runs the backup of one task, as its scheduled task does: RalnoVel.BakTracker.exe &lt;task id&gt;.
    /// </summary>
    public static class Program
    {
        /// <returns>0 when the backup ran, 1 when it failed with an error, 2 for a wrong call.</returns>
        public static int Main(string[] args)
        {
            Guid id;
            if (args.Length != 1 || !Guid.TryParse(args[0], out id))
            {
                Console.WriteLine("Usage: RalnoVel.BakTracker.exe <task id>");
                return 2;
            }

            var worker = new BackupCreatorWorker(id);
            var completed = new ManualResetEvent(false);
            Exception error = null;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                error = e.Error;
                completed.Set();
            };
            worker.RunWorkerAsync();
            completed.WaitOne();

            Console.WriteLine(worker.BackupCreator.Output);
            return error == null ? 0 : 1;
        }
    }
}
