/*
 * Read-only list of BackupTaskInfo summaries, one for each XML file in BackupTask.Folder, loaded
 * through the CSLA data portal by GetList.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq.Expressions;
using Csla;
using Softbiz.Business;
using Softbiz.Business.Csla;

namespace RalnoVel.BakTracker.Business
{
  [Serializable]
  public class BackupTaskList : ReadOnlyListBaseHasId<BackupTaskList, BackupTaskInfo>
  {
    #region Factory Methods

    /// <summary>
    /// Linear search by Id; returns null when no entry matches.
    /// </summary>
    public BackupTaskInfo GetBackupTaskInfo(Guid id)
    {
      foreach (BackupTaskInfo info in this)
        if (info.Id == id)
          return info;
      return null;
    }

    public static BackupTaskList GetList()
    {
      return DataPortal.Fetch<BackupTaskList>();
    }

    #endregion

    #region Data Access

    private BackupTaskList() { }

    private void DataPortal_Fetch()
    {
      // The list is unlocked and its notifications are paused while filling, then both are
      // restored at the end.
      RaiseListChangedEvents = false;
      IsReadOnly = false;

      string folder = BackupTask.Folder;
      // A missing folder gives an empty list instead of an error.
      if (Directory.Exists(folder))
      {
        string[] fileNames = Directory.GetFiles(folder, "*.xml");
        foreach (string fileName in fileNames)
        {
          var ds = new DsBackupTask();
          ds.ReadXml(fileName, XmlReadMode.InferSchema);

          DsBackupTask.BackupTaskDataTable table = ds.BackupTask;

          // Only the first row of each file is used, matching the single row that BackupTask
          // writes.
          DsBackupTask.BackupTaskRow row = table[0];

          var info = new BackupTaskInfo(row.Id, fileName,
            row.Name, row.InstanceName, row.DatabaseName, row.DestinationFolder);

          Add(info);
        }
      }

      IsReadOnly = true;
      RaiseListChangedEvents = true;
    }

    #endregion
  }
}
