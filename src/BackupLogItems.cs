/*
 * Keeps the run history of one backup task, stored as XML in a ".log" file beside the task file.
 * Fetch reads that file into a typed dataset and wraps each row as a child item. Saving runs
 * DataPortal_Update, which pushes the children's changes back into the dataset table. SaveAsync
 * then writes the saved object's dataset to the same file.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Csla;
using Softbiz.Business;
using Softbiz.Business.Csla;

namespace RalnoVel.BakTracker.Business
{
    [Serializable]
    public class BackupLogItems : CoreBusinessListBase<BackupLogItems, BackupLogItem>
    {
        [NotUndoable]
        private DsBackupLogItem m_dataset;

        [NotUndoable]
        private string m_fileName;
        /// <summary>
        /// Set only by DataPortal_Fetch, so it is null on an instance that was never fetched.
        /// </summary>
        public string FileName
        {
            get { return m_fileName; }
        }


        protected override object AddNewCore()
        {
            var item = BackupLogItem.NewBackupLogItem();
            Add(item);
            return item;
        }

        /// <summary>
        /// Dates are compared exactly, so the same DateTime down to the tick is needed; returns the
        /// first match, or null.
        /// </summary>
        public BackupLogItem GetBackupLogItem(DateTime date)
        {
            foreach (var i in this)
                if (i.Date == date)
                    return i;
            return null;
        }

        /// <summary>
        /// Returns null on an empty list; since the comparison is strict, ties keep the earliest
        /// item in list order.
        /// </summary>
        internal BackupLogItem GetLastRunBackupLogItem()
        {
            BackupLogItem lastItem = null;
            DateTime lastDate = DateTime.MinValue;
            foreach (var backupLogItem in this)
            {
                if (backupLogItem.Date > lastDate)
                {
                    lastItem = backupLogItem;
                    lastDate = backupLogItem.Date;
                }
            }
            return lastItem;
        }

        /// <summary>
        /// The cutoff is midnight six calendar months before today, and an item dated exactly at
        /// the cutoff is kept. The loop runs backwards so RemoveAt does not shift items that are
        /// still unvisited.
        /// </summary>
        internal void PurgeOldItems()
        {
            var sixMonthsAgo = DateTime.Today.AddMonths(-6);
            for (int i = this.Count - 1; i >= 0; i--)
            {
                var backupLogItem = this[i];
                if (backupLogItem.Date < sixMonthsAgo)
                    this.RemoveAt(i);
            }
        }

        protected override Task<BackupLogItems> SaveAsync(object userState, bool isSync)
        {
            var task = base.SaveAsync(userState, isSync);
            // Reading Result waits for the save to finish; the returned object's dataset is
            // written, but to this instance's file name.
            task.Result.m_dataset.WriteXml(m_fileName);
            return task;
        }

        public static string GetFileName(string backupTaskFileName)
        {
            // For example, "jobs\\daily.task" becomes "jobs\\daily.log".
            return Path.ChangeExtension(backupTaskFileName, ".log");
        }


        #region Factory methods
        public static BackupLogItems GetBackupLogItems(BackupTask backupTask)
        {
            return GetBackupLogItems(backupTask.FileName);
        }

        public static BackupLogItems GetBackupLogItems(string backupTaskFileName)
        {
            return DataPortal.Fetch<BackupLogItems>(backupTaskFileName);
        }
        #endregion

        #region Constructor (only for CSLA)
        private BackupLogItems()
        {
            AllowNew = true;
        }
        #endregion

        #region DataPortal members
        private void DataPortal_Fetch(string backupTaskFileName)
        {
            m_fileName = GetFileName(backupTaskFileName);
            m_dataset = new DsBackupLogItem();
            // The empty dataset is still created, so a later save has a table to write even when
            // no log file exists yet.
            if (!File.Exists(m_fileName))
                return;

            m_dataset.ReadXml(m_fileName, XmlReadMode.InferSchema);

            DsBackupLogItem.BackupLogItemDataTable table = m_dataset.BackupLogItem;
            // Turned off while rows are added so that no list-changed event fires for each loaded
            // item.
            this.RaiseListChangedEvents = false;
            foreach (DsBackupLogItem.BackupLogItemRow row in table)
            {
                BackupLogItem i = BackupLogItem.GetBackupLogItem(row);
                Add(i);
            }
            this.RaiseListChangedEvents = true;
        }
        
        [Transactional(TransactionalTypes.TransactionScope)]
        protected override void DataPortal_Update()
        {
            this.Child_Update(m_dataset.BackupLogItem);
        }
        #endregion
    }
}
