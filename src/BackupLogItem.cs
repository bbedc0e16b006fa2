using System;
using Csla;
using Softbiz.Business;
using Softbiz.Business.Csla;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// One stored run of a backup task, keyed by the start Date it was stored with when rows are
    /// updated or deleted.
    /// </summary>
    [Serializable]
    public class BackupLogItem : CoreBusinessBase<BackupLogItem>
    {
        /// <summary>
        /// The date is taken when the object is made, which for a new item is the backup start.
        /// </summary>
        private DateTime m_date = DateTime.Now;
        private String m_output = String.Empty;
        private BackupResult m_result = BackupResult.Success;
        private string m_outputOneLine = null;
        private MultiValueSortItem m_resultSort = null;
        /// <summary>The date of this item's row in the log, by which the row is found again.</summary>
        private DateTime m_rowDate;

        /// <summary>Gets or sets the start date and time of the backup</summary>
        public DateTime Date
        {
            get { return GetProperty(DateProperty, m_date); }
            set
            {
                SetProperty(DateProperty, ref m_date, value);
                m_resultSort = null;
            }
        }
        public static readonly PropertyInfo<DateTime> DateProperty = RP<DateTime>(p => p.Date, StringsBtb.Date);

        /// <summary>Gets or sets the general output of the backup, this includes the output text from SqlCmd.exe and errors that happened during the backup.</summary>
        public string Output
        {
            get { return GetProperty(OutputProperty, m_output); }
            set
            {
                SetProperty(OutputProperty, ref m_output, value);
                // Clears the cached one-line copy so it is rebuilt from the new text.
                m_outputOneLine = null;
            }
        }
        public static readonly PropertyInfo<String> OutputProperty = RP<String>(p => p.Output, StringsBtb.Output);

        /// <summary>Gets the Output with the end-of-line characters (line feed or carriage return) replaced with spaces.</summary>
        public string OutputOneLine
        {
            get
            {
                if (m_outputOneLine == null)
                {
                    // CR LF pairs are first folded to LF so each line break becomes one space, not
                    // two.
                    m_outputOneLine = m_output.Replace(Environment.NewLine, "\n");
                    m_outputOneLine = m_outputOneLine.Replace('\n', ' ');
                }
                return m_outputOneLine;
            }
        }

        /// <summary>Gets whether the backup has completed successfully or otherwise.</summary>
        public BackupResult Result
        {
            get { return GetProperty(ResultProperty, m_result); }
            set
            {
                SetProperty(ResultProperty, ref m_result, value);
                m_resultSort = null;
                // ResultSort is derived from Result, so bound views are told it changed too.
                OnPropertyChanged(ResultSortProperty);
            }
        }
        public static readonly PropertyInfo<BackupResult> ResultProperty = RP<BackupResult>(p => p.Result, StringsBtb.Result);

        /// <summary>Gets a sort item that sorts by Result and then by Date.</summary>
        public MultiValueSortItem ResultSort
        {
            get
            {
                if (m_resultSort == null)
                    m_resultSort = new MultiValueSortItem(m_result, m_date);
                return m_resultSort;
            }
        }
        public static readonly PropertyInfo<MultiValueSortItem> ResultSortProperty = RP<MultiValueSortItem>(p => p.ResultSort, StringsBtb.Result);

        protected override string FriendlyNameSingular
        {
            get { return StringsBtb.BackupLogItem; }
        }

        protected override string FriendlyNamePlural
        {
            get { return StringsBtb.BackupLogItems; }
        }

        #region Constructor (only for CSLA)
        private BackupLogItem() { }
        #endregion

        #region Rules
        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();
        }
        #endregion

        #region Factory methods
        internal static BackupLogItem NewBackupLogItem()
        {
            return DataPortal.CreateChild<BackupLogItem>();
        }

        internal static BackupLogItem GetBackupLogItem(DsBackupLogItem.BackupLogItemRow row)
        {
            return DataPortal.FetchChild<BackupLogItem>(row);
        }
        #endregion

        #region DataPortal members
        private void Child_Fetch(DsBackupLogItem.BackupLogItemRow row)
        {
            m_date = row.Date;
            m_rowDate = row.Date;
            m_output = row.Output;
            m_result = (BackupResult)row.Result;
        }
        
        private void Child_Insert(DsBackupLogItem.BackupLogItemDataTable table)
        {
            var row = table.NewBackupLogItemRow();
            SetData(row);
            table.AddBackupLogItemRow(row);
        }

        private void Child_Update(DsBackupLogItem.BackupLogItemDataTable table)
        {
            foreach (DsBackupLogItem.BackupLogItemRow row in table.Rows)
            {
                // Rows are matched by the date they were stored with, so two items with the same
                // date would collide.
                if (row.Date == m_rowDate)
                {
                    SetData(row);
                    break;
                }
            }
        }

        private void SetData(DsBackupLogItem.BackupLogItemRow row)
        {
            row.Date = m_date;
            m_rowDate = m_date;
            // The stored text is trimmed both in the row and in this object.
            m_output = m_output.Trim();
            m_outputOneLine = null;
            row.Output = m_output;
            row.Result = (int)m_result;
        }

        private void Child_DeleteSelf(DsBackupLogItem.BackupLogItemDataTable table)
        {
            var rowCollection = table.Rows;
            // Loops backwards so a deleted row does not shift those not yet visited.
            for (int i = rowCollection.Count - 1; i >= 0; i--)
            {
                var row = (DsBackupLogItem.BackupLogItemRow)rowCollection[i];
                if (row.Date == m_rowDate)
                {
                    row.Delete();
                    break;
                }
            }
        }
        #endregion
    }
}
