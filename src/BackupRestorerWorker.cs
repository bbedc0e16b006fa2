/*
 * Runs a BackupRestorer's restore on the background thread and turns each OutputChanged event into
 * a progress report. The handler is attached only while DoWork runs, and it is detached even when
 * RestoreBackup throws.
 */
using System;
using System.ComponentModel;

namespace RalnoVel.BakTracker.Business
{
    public class BackupRestorerWorker : BackgroundWorker
    {
        // Gets the BackupRestorer that is performing the background work
        public BackupRestorer BackupRestorer { get; private set; }

        // Initializes a new instance of the BackupRestorerWorker class
        public BackupRestorerWorker(RestoreTask restoreTask)
        {
            WorkerReportsProgress = true;

            BackupRestorer = new BackupRestorer(restoreTask);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);

            BackupRestorer.OutputChanged += OnOutputChanged;
            try
            {
                BackupRestorer.RestoreBackup();
            }
            finally
            {
                BackupRestorer.OutputChanged -= OnOutputChanged;
            }
        }

        private void OnOutputChanged(object sender, EventArgs e)
        {
            // The percentage is always 0; the UserState carries the restorer's Output text as it
            // is at that moment.
            ReportProgress(0, BackupRestorer.Output);
        }
    }
}
