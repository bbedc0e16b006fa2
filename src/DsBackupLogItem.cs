/*
 * Declares a DataSet with a single BackupLogItem table of Date, Output and Result columns and a
 * typed row class over them. The table's overrides make each row it builds, by NewRow or while
 * reading XML, a BackupLogItemRow, so the typed casts hold.
 */
using System;
using System.Collections;
using System.Data;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// Typed DataSet of a task's log file: one BackupLogItem row per run, written with WriteXml and
    /// read back with ReadXml.
    /// </summary>
    [Serializable]
    public class DsBackupLogItem : DataSet
    {
        public DsBackupLogItem()
        {
            DataSetName = "DsBackupLogItem";
            Tables.Add(new BackupLogItemDataTable());
        }

        public BackupLogItemDataTable BackupLogItem
        {
            get { return (BackupLogItemDataTable)Tables["BackupLogItem"]; }
        }

        public class BackupLogItemDataTable : DataTable
        {
            public BackupLogItemDataTable() : base("BackupLogItem")
            {
                // These names must match the string keys used by BackupLogItemRow's accessors, or
                // those accessors throw ArgumentException.
                Columns.Add("Date", typeof(DateTime));
                Columns.Add("Output", typeof(string));
                Columns.Add("Result", typeof(int));
            }

            public BackupLogItemRow NewBackupLogItemRow()
            {
                // The cast holds because NewRowFromBuilder below builds a BackupLogItemRow, and
                // the row stays detached until AddBackupLogItemRow adds it.
                return (BackupLogItemRow)NewRow();
            }

            public void AddBackupLogItemRow(BackupLogItemRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Lets foreach run over the table itself, yielding its rows typed only as object.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            /// <summary>
            /// Called when the table is cloned or copied, so the copy keeps the typed rows.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new BackupLogItemDataTable();
            }

            protected override Type GetRowType()
            {
                return typeof(BackupLogItemRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new BackupLogItemRow(builder);
            }
        }

        public class BackupLogItemRow : DataRow
        {
            internal BackupLogItemRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// A column left as DBNull makes its getter throw InvalidCastException, while setters
            /// store the value as given.
            /// </summary>
            public DateTime Date { get { return (DateTime)this["Date"]; } set { this["Date"] = value; } }
            public string Output { get { return (string)this["Output"]; } set { this["Output"] = value; } }
            public int Result { get { return (int)this["Result"]; } set { this["Result"] = value; } }
        }
    }
}
