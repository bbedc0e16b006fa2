/*
 * Read-only summary of one saved backup task for list display, built by BackupTaskList from a task
 * file, together with the outcome of that task's latest run. The constructor copies the values and
 * immediately calls TrySetLastBackupLogItem. That method reads the task's log and can be called
 * again later to refresh LastRunDate and LastRunResult for bound views.
 */
using System;
using System.Data.SqlClient;
using Csla;
using System.Linq.Expressions;
using Softbiz.Business.Csla;
using Softbiz.Business;

namespace RalnoVel.BakTracker.Business
{
  [Serializable]
  public class BackupTaskInfo : ReadOnlyBaseHasId<BackupTaskInfo>
  {
    /// <summary>
    /// Full path of the task's XML file; BackupLogItems locates the log from it.
    /// </summary>
    public string FileName { get; private set; }

    public static readonly PropertyInfo<string> NameProperty =
      RP<string>(p => p.Name, StringsBiz.Name);

    public string Name { get; private set; }

    public static readonly PropertyInfo<string> InstanceNameProperty =
      RP<string>(p => p.InstanceName, StringsBiz.InstanceName);

    public string InstanceName { get; private set; }

    public static readonly PropertyInfo<string> DatabaseNameProperty =
      RP<string>(p => p.DatabaseName, StringsBiz.DatabaseName);

    public string DatabaseName { get; private set; }

    public string DestinationFolder { get; private set; }

    public static readonly PropertyInfo<DateTime?> LastRunDateProperty =
      RP<DateTime?>(p => p.LastRunDate, StringsBtb.LastRunDate);

    public DateTime? LastRunDate { get; private set; }

    public static readonly PropertyInfo<string> LastRunResultProperty =
      RP<string>(p => p.LastRunResult, StringsBtb.LastRunResult);

    public string LastRunResult { get; private set; }

    public void TrySetLastBackupLogItem()
    {
      // Any failure while reading the log is passed to Dump and swallowed. LastRunDate and
      // LastRunResult then keep their earlier values, which are null on the first call.
      try
      {
        BackupLogItems backupLogItems = BackupLogItems.GetBackupLogItems(FileName);

        BackupLogItem lastRunBackupLogItem = backupLogItems.GetLastRunBackupLogItem();
        // A task with no run in its log is shown as never run, with no date.
        if (lastRunBackupLogItem == null)
        {
          LastRunDate = null;
          LastRunResult = StringsBtb.Never;
        }
        else
        {
          LastRunDate = lastRunBackupLogItem.Date;
          LastRunResult = lastRunBackupLogItem.Result.GetFriendlyName();
        }

        // Raised by hand because these properties are plain auto-properties with no CSLA field
        // behind them.
        OnPropertyChanged(LastRunDateProperty);
        OnPropertyChanged(LastRunResultProperty);
      }
      catch (Exception ex)
      {
        ex.Dump();
      }
    }

    public override string ToString()
    {
      return Name;
    }

    #region Internal Constructor

    internal BackupTaskInfo(Guid id, string fileName,
      string name, string instanceName, string databaseName ,string destinationFolder)
    {
      Id = id;
      FileName = fileName;
      Name = name;
      InstanceName = instanceName;
      DatabaseName = databaseName;
      DestinationFolder = destinationFolder;
      TrySetLastBackupLogItem();
    }

    #endregion

    protected override string FriendlyNameSingular
    {
      get { return StringsBtb.BackupTask; }
    }

    protected override string FriendlyNamePlural
    {
      get { return StringsBtb.BackupTasks; }
    }
  }
}
