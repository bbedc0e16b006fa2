/*
 * Declares a DataSet with a BackupTask table whose fifteen columns hold a task's connection,
 * destination, retention, compression and schedule settings, with a typed row class over them. The
 * table's overrides make each row it builds, by NewRow or while reading XML, a BackupTaskRow,
 * which the indexer and NewBackupTaskRow then cast to.
 */
using System;
using System.Data;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// Typed DataSet of a backup task file: one BackupTask row, written with WriteXml and read back
    /// with ReadXml.
    /// </summary>
    [Serializable]
    public class DsBackupTask : DataSet
    {
        public DsBackupTask()
        {
            DataSetName = "DsBackupTask";
            Tables.Add(new BackupTaskDataTable());
        }

        public BackupTaskDataTable BackupTask
        {
            get { return (BackupTaskDataTable)Tables["BackupTask"]; }
        }

        public class BackupTaskDataTable : DataTable
        {
            public BackupTaskDataTable() : base("BackupTask")
            {
                // Each name must match the string key in BackupTaskRow's accessor, since a missing
                // column makes that accessor throw ArgumentException.
                Columns.Add("Id", typeof(Guid));
                Columns.Add("Name", typeof(string));
                Columns.Add("InstanceName", typeof(string));
                Columns.Add("DatabaseName", typeof(string));
                Columns.Add("IntegratedSecurity", typeof(bool));
                Columns.Add("UserName", typeof(string));
                Columns.Add("Password", typeof(string));
                Columns.Add("DestinationFolder", typeof(string));
                Columns.Add("DeleteBackupsOlderThanXDays", typeof(int));
                Columns.Add("AppendTimestamp", typeof(bool));
                // Kept as an int column, so whatever value is set here is written to and read back
                // from the XML as its number.
                Columns.Add("CompressionType", typeof(int));
                Columns.Add("IsScheduledTask", typeof(bool));
                Columns.Add("StartTime", typeof(DateTime));
                Columns.Add("ScheduleFrequency", typeof(int));
                Columns.Add("MaxNumberOfBackupsPerDay", typeof(int));
            }

            /// <summary>
            /// Returns the row at that position cast to BackupTaskRow, and an index at or past
            /// Rows.Count throws IndexOutOfRangeException.
            /// </summary>
            public BackupTaskRow this[int index]
            {
                get { return (BackupTaskRow)Rows[index]; }
            }

            public BackupTaskRow NewBackupTaskRow()
            {
                // The cast holds because NewRowFromBuilder builds a BackupTaskRow, and the row
                // stays detached until AddBackupTaskRow adds it.
                return (BackupTaskRow)NewRow();
            }

            public void AddBackupTaskRow(BackupTaskRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                // Called when the table is cloned or copied, so the copy gets the same columns and
                // typed rows.
                return new BackupTaskDataTable();
            }

            protected override Type GetRowType()
            {
                // Gives DataTable the row type it uses for its typed row arrays.
                return typeof(BackupTaskRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new BackupTaskRow(builder);
            }
        }

        public class BackupTaskRow : DataRow
        {
            internal BackupTaskRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Each getter casts the stored object, so a column left as DBNull, as in a row from
            /// NewRow whose value was never set, throws InvalidCastException.
            /// </summary>
            public Guid Id { get { return (Guid)this["Id"]; } set { this["Id"] = value; } }
            public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
            public string InstanceName { get { return (string)this["InstanceName"]; } set { this["InstanceName"] = value; } }
            public string DatabaseName { get { return (string)this["DatabaseName"]; } set { this["DatabaseName"] = value; } }
            public bool IntegratedSecurity { get { return (bool)this["IntegratedSecurity"]; } set { this["IntegratedSecurity"] = value; } }
            public string UserName { get { return (string)this["UserName"]; } set { this["UserName"] = value; } }
            public string Password { get { return (string)this["Password"]; } set { this["Password"] = value; } }
            public string DestinationFolder { get { return (string)this["DestinationFolder"]; } set { this["DestinationFolder"] = value; } }
            public int DeleteBackupsOlderThanXDays { get { return (int)this["DeleteBackupsOlderThanXDays"]; } set { this["DeleteBackupsOlderThanXDays"] = value; } }
            public bool AppendTimestamp { get { return (bool)this["AppendTimestamp"]; } set { this["AppendTimestamp"] = value; } }
            public int CompressionType { get { return (int)this["CompressionType"]; } set { this["CompressionType"] = value; } }
            public bool IsScheduledTask { get { return (bool)this["IsScheduledTask"]; } set { this["IsScheduledTask"] = value; } }
            public DateTime StartTime { get { return (DateTime)this["StartTime"]; } set { this["StartTime"] = value; } }
            public int ScheduleFrequency { get { return (int)this["ScheduleFrequency"]; } set { this["ScheduleFrequency"] = value; } }
            public int MaxNumberOfBackupsPerDay { get { return (int)this["MaxNumberOfBackupsPerDay"]; } set { this["MaxNumberOfBackupsPerDay"] = value; } }
        }
    }
}
