using System;
using System.ComponentModel;
using System.Linq;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// Runs one backup task on a background thread and relays each change of the creator's output
    /// as a progress report, so handlers get the whole output text each time.
    /// </summary>
    public class BackupCreatorWorker : BackgroundWorker
    {
        /// <summary>Gets the BackupCreator that is performing the background work</summary>
        public BackupCreator BackupCreator { get; private set; }
        
        /// <summary>Gets or sets a tag that can be used to identify the worker from within ProgressChanged or RunWorkerCompleted event handlers</summary>
        public object Tag { get; set; }

        public BackupCreatorWorker(Guid id)
        {
            // Must be set before the first ReportProgress call, which throws otherwise.
            WorkerReportsProgress = true;

            BackupCreator = new BackupCreator(id);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);

            // Subscribed inside DoWork and removed when the backup ends, so progress is only
            // reported while the worker is running.
            BackupCreator.OutputChanged += OnOutputChanged;
            try
            {
                BackupCreator.CreateBackup();
            }
            finally
            {
                BackupCreator.OutputChanged -= OnOutputChanged;
            }
        }

        private void OnOutputChanged(object sender, EventArgs e)
        {
            // The percentage is always 0; the output string is the payload.
            ReportProgress(0, BackupCreator.Output);
        }
    }
}
