/*
 * Holds the settings for one SQL Server database backup job as a CSLA editable object, saves them
 * as a one-row XML file named after the task's Guid in a per-user folder, and registers a matching
 * Windows Task Scheduler job. That job runs the program's executable with the Guid as its
 * argument. DataPortal_Create picks a new Guid and, if needed, a detected instance.
 * DataPortal_Fetch reads the file back, and Insert and Update both rewrite the whole file. The
 * scheduler job is found again by the Guid at the end of its name, so ScheduledTaskName and
 * GetTask must agree on that format.
 */
using Microsoft.Win32.TaskScheduler;
using Softbiz.Business;
using Softbiz.Business.Csla;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Csla;
using Csla.Rules;
using Csla.Rules.CommonRules;

namespace RalnoVel.BakTracker.Business
{
  [Serializable]
  public class BackupTask : CoreBusinessBase<BackupTask>, IHasId
  {
    #region Fields

    /// <summary>
    /// Assigned only in DataPortal_Create or DataPortal_Fetch; it names the XML file, ends the
    /// scheduled task name and is the argument passed to the executable.
    /// </summary>
    private Guid m_id;
    private string m_name = string.Empty;
    private string m_instanceName = "RalnoVel";
    private string m_databaseName = "CadTracker";
    private bool m_integratedSecurity = false;
    private string m_userName = "sa";
    private string m_password = "<password>";
    private string m_destinationFolder = @"C:\Database-backups";
    private int m_deleteBackupsOlderThanXDays = 0;
    private bool m_appendTimestamp = true;
    private CompressionType m_compressionType = CompressionType.SevenZip;
    private bool m_isScheduledTask = true;
    /// <summary>
    /// Only the time of day is used when the trigger is built; the date part is replaced by today's
    /// date.
    /// </summary>
    private DateTime m_startTime = new DateTime(2000, 1, 1, 8, 0, 0);
    private ScheduleFrequency m_scheduleFrequency = ScheduleFrequency.EveryDay;
    /// <summary>
    /// 0 makes RepetitionDuration return TimeSpan.Zero instead of a span computed from this count.
    /// </summary>
    private int m_maxNumberOfBackupsPerDay = 0;

    /// <summary>
    /// Subfolder of the per-user application data folder where the task files are kept.
    /// </summary>
    public const string TELDALIN_SOFTWARE_SLASH_BAKTRACKER = @"TeldaLin Software\BakTracker";
    public const string DOT_XML = ".xml";

    #endregion

    #region Properties

    /// <summary>
    /// Marks Id as the primary key and identity column for data-bound controls.
    /// </summary>
    [System.ComponentModel.DataObjectField(true, true)]
    public Guid Id
    {
      // No setter: callers cannot change the Guid, only the data portal methods assign it.
      get { return m_id; }
    }

    public static readonly PropertyInfo<Guid> IdProperty =
      RP<Guid>(p => p.Id, StringsBiz.Id);

    [Required]
    [StringLength(100)]
    public string Name
    {
      get { return GetProperty(NameProperty, m_name); }
      set
      {
        SetProperty(NameProperty, ref m_name, value);
        // ScheduledTaskName contains the name, so bound views are also told that it changed.
        OnPropertyChanged(ScheduledTaskNameProperty);
      }
    }

    public static readonly PropertyInfo<string> NameProperty =
      RP<string>(p => p.Name, StringsBiz.Name);

    public void GenerateName()
    {
      // Reads the fields directly; with the defaults this gives "RalnoVel.CadTracker".
      Name = m_instanceName + "." + m_databaseName;
    }

    [Required(AllowEmptyStrings = false)]
    [StringLength(100)]
    public string InstanceName
    {
      get { return GetProperty(InstanceNameProperty, m_instanceName); }
      set { SetProperty(InstanceNameProperty, ref m_instanceName, value); }
    }

    public static readonly PropertyInfo<string> InstanceNameProperty =
      RP<string>(p => p.InstanceName, StringsBiz.InstanceName);

    [Required(AllowEmptyStrings = false)]
    [StringLength(100)]
    public string DatabaseName
    {
      get { return GetProperty(DatabaseNameProperty, m_databaseName); }
      set { SetProperty(DatabaseNameProperty, ref m_databaseName, value); }
    }

    public static readonly PropertyInfo<string> DatabaseNameProperty =
      RP<string>(p => p.DatabaseName, StringsBiz.DatabaseName);

    public bool IntegratedSecurity
    {
      get { return GetProperty(IntegratedSecurityProperty, m_integratedSecurity); }
      set { SetProperty(IntegratedSecurityProperty, ref m_integratedSecurity, value); }
    }

    public static readonly PropertyInfo<bool> IntegratedSecurityProperty =
      RP<bool>(p => p.IntegratedSecurity, StringsBiz.IntegratedSecurity);

    [StringLength(100)]
    public string UserName
    {
      get { return GetProperty(UserNameProperty, m_userName); }
      set { SetProperty(UserNameProperty, ref m_userName, value); }
    }

    public static readonly PropertyInfo<string> UserNameProperty =
      RP<string>(p => p.UserName, StringsBiz.UserName);

    [StringLength(100)]
    public string Password
    {
      get { return GetProperty(PasswordProperty, m_password); }
      set { SetProperty(PasswordProperty, ref m_password, value); }
    }

    public static readonly PropertyInfo<string> PasswordProperty =
      RP<string>(p => p.Password, StringsBiz.Password);

    public string ConnectionString
    {
      get
      {
        // Rebuilt from the current fields on every read, with "." passed as the server part, so
        // unsaved edits are reflected.
        string connectionString = DatabaseHelper.FormatConnectionString(
          ".", m_instanceName, m_databaseName, m_integratedSecurity, m_userName, m_password);

        return connectionString;
      }
    }

    public string ConnectionStringMaster
    {
      get
      {
        // Same settings as ConnectionString, but with the database fixed to master.
        string connectionString = DatabaseHelper.FormatConnectionString(
          ".", m_instanceName, "master", m_integratedSecurity, m_userName, m_password);

        return connectionString;
      }
    }

    [Required(AllowEmptyStrings = false)]
    [StringLength(255)]
    public string DestinationFolder
    {
      get { return GetProperty(DestinationFolderProperty, m_destinationFolder); }
      set { SetProperty(DestinationFolderProperty, ref m_destinationFolder, value); }
    }

    public static readonly PropertyInfo<string> DestinationFolderProperty =
      RP<string>(p => p.DestinationFolder, StringsBiz.DestinationFolder);

    public int DeleteBackupsOlderThanXDays
    {
      get { return GetProperty(DeleteBackupsOlderThanXDaysProperty, m_deleteBackupsOlderThanXDays); }
      set { SetProperty(DeleteBackupsOlderThanXDaysProperty, ref m_deleteBackupsOlderThanXDays, value); }
    }

    public static readonly PropertyInfo<int> DeleteBackupsOlderThanXDaysProperty =
      RP<int>(p => p.DeleteBackupsOlderThanXDays, StringsBtb.DeleteBackupsOlderThanXDays);

    public bool AppendTimestamp
    {
      get { return GetProperty(AppendTimestampProperty, m_appendTimestamp); }
      set { SetProperty(AppendTimestampProperty, ref m_appendTimestamp, value); }
    }

    public static readonly PropertyInfo<bool> AppendTimestampProperty =
      RP<bool>(p => p.AppendTimestamp, StringsBtb.AppendTimestamp);

    public CompressionType CompressionType
    {
      get { return GetProperty(CompressionTypeProperty, m_compressionType); }
      set { SetProperty(CompressionTypeProperty, ref m_compressionType, value); }
    }

    public static readonly PropertyInfo<CompressionType> CompressionTypeProperty =
      RP<CompressionType>(p => p.CompressionType, StringsBtb.CompressionType);

    public bool IsScheduledTask
    {
      get { return GetProperty(IsScheduledTaskProperty, m_isScheduledTask); }
      set { SetProperty(IsScheduledTaskProperty, ref m_isScheduledTask, value); }
    }

    public static readonly PropertyInfo<bool> IsScheduledTaskProperty =
      RP<bool>(p => p.IsScheduledTask, StringsBtb.IsScheduledTask);

    public DateTime StartTime
    {
      get { return GetProperty(StartTimeProperty, m_startTime); }
      set { SetProperty(StartTimeProperty, ref m_startTime, value); }
    }

    public static readonly PropertyInfo<DateTime> StartTimeProperty =
      RP<DateTime>(p => p.StartTime, StringsBtb.StartTime);

    public ScheduleFrequency ScheduleFrequency
    {
      get { return GetProperty(ScheduleFrequencyProperty, m_scheduleFrequency); }
      set
      {
        // The early return keeps a repeated assignment from clearing MaxNumberOfBackupsPerDay or
        // raising change notifications.
        if (m_scheduleFrequency == value) return;
        SetProperty(ScheduleFrequencyProperty, ref m_scheduleFrequency, value);
        // A once-a-day schedule has no repetitions, so the per-day limit is reset. The derived
        // flag is then refreshed for bound views.
        if (m_scheduleFrequency == ScheduleFrequency.EveryDay)
          MaxNumberOfBackupsPerDay = 0;
        OnPropertyChanged(IsScheduleFrequencyMoreThanOncePerDayProperty);
      }
    }

    public static readonly PropertyInfo<ScheduleFrequency> ScheduleFrequencyProperty =
      RP<ScheduleFrequency>(p => p.ScheduleFrequency, StringsBtb.ScheduleFrequency);

    public bool IsScheduleFrequencyMoreThanOncePerDay
    {
      // Computed from the frequency with no stored value; only the ScheduleFrequency setter raises
      // its change notification.
      get { return m_scheduleFrequency != ScheduleFrequency.EveryDay; }
    }

    public static readonly PropertyInfo<bool> IsScheduleFrequencyMoreThanOncePerDayProperty =
      RP<bool>(p => p.IsScheduleFrequencyMoreThanOncePerDay);

    [Range(0, 24)]
    public int MaxNumberOfBackupsPerDay
    {
      get { return GetProperty(MaxNumberOfBackupsPerDayProperty, m_maxNumberOfBackupsPerDay); }
      set { SetProperty(MaxNumberOfBackupsPerDayProperty, ref m_maxNumberOfBackupsPerDay, value); }
    }

    public static readonly PropertyInfo<int> MaxNumberOfBackupsPerDayProperty =
      RP<int>(p => p.MaxNumberOfBackupsPerDay, StringsBtb.MaxNumberOfBackupsPerDay);

    public static string Folder
    {
      get
      {
        // Resolved per Windows user, so each user has a separate set of task files.
        var applicationDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var folder = Path.Combine(applicationDataFolder, TELDALIN_SOFTWARE_SLASH_BAKTRACKER);
        return folder;
      }
    }

    public string FileName
    {
      get { return GetFileName(m_id); }
    }

    public static string GetFileName(Guid id)
    {
      string folder = Folder;
      // The Guid in its default 36-character hyphenated form followed by ".xml", directly inside
      // Folder.
      string fileName = Path.Combine(folder, id.ToString() + DOT_XML);

      return fileName;
    }

    #endregion

    #region Validation

    protected override void AddBusinessRules()
    {
      base.AddBusinessRules();
      // When IntegratedSecurity changes, the UserName and Password rules are rerun, because both
      // rules depend on it.
      BusinessRules.AddRule(new Dependency(IntegratedSecurityProperty, UserNameProperty, PasswordProperty));      
      BusinessRules.AddRule(new ValidateInstanceNameRule { PrimaryProperty = InstanceNameProperty });
      BusinessRules.AddRule(new ValidateUserNameRule { PrimaryProperty = UserNameProperty });
      BusinessRules.AddRule(new ValidatePasswordRule { PrimaryProperty = PasswordProperty });
    }

    class ValidateInstanceNameRule : BusinessRule
    {
      protected override void Execute(RuleContext context)
      {
        var target = (BackupTask)context.Target;

        // An empty name is left to the Required attribute, so no instance lookup is attempted for
        // it.
        string instanceName = target.m_instanceName.Trim();
        if (instanceName == string.Empty) return;

        if (SqlHelper.InstanceNameExists(instanceName)) return;

        string err = string.Format(StringsBtb.InstanceDoesNotExist, instanceName);
        context.AddErrorResult(InstanceNameProperty, err);
      }
    }

    class ValidateUserNameRule : BusinessRule
    {
      protected override void Execute(RuleContext context)
      {
        var target = (BackupTask)context.Target;
        // With integrated security the credentials are not used, so an empty user name is allowed.
        if (target.m_integratedSecurity) return;

        var userName = target.m_userName.Trim();
        if (userName == string.Empty)
          context.AddErrorResultRequiredRule(UserNameProperty);
      }
    }

    class ValidatePasswordRule : BusinessRule
    {
      protected override void Execute(RuleContext context)
      {
        var target = (BackupTask)context.Target;
        // Same condition as the user name rule: a password is required only for SQL
        // authentication.
        if (target.m_integratedSecurity) return;

        var password = target.m_password.Trim();
        if (password == string.Empty)
          context.AddErrorResultRequiredRule(PasswordProperty);
      }
    }

    #endregion

    #region Create, Fetch, Insert, Update, Delete

    public static readonly PropertyInfo<string> ScheduledTaskNameProperty =
      RP<string>(p => p.ScheduledTaskName);

    public static BackupTask NewBackupTask()
    {
      return DataPortal.Create<BackupTask>();
    }

    public static BackupTask GetBackupTask(Guid id)
    {
      return DataPortal.Fetch<BackupTask>(id);
    }

    public static void DeleteBackupTask(Guid id)
    {
      DataPortal.Delete<BackupTask>(id);
    }

    private BackupTask() { }

    protected override void DataPortal_Create()
    {
      // A new Guid for every new task, so its file and scheduler job never share a name with
      // another task.
      m_id = Guid.NewGuid();

      // Falls back to the first instance SqlHelper reports when the default instance is not found;
      // if none are reported, the default is kept.
      if (!SqlHelper.InstanceNameExists(m_instanceName))
      {
        string[] instanceNames = SqlHelper.TryGetInstanceNames();
        if (instanceNames != null && instanceNames.Length > 0)
          m_instanceName = instanceNames[0];
      }

      // CheckRules shows any broken rules on the new object at once. GenerateName then builds the
      // name from the instance chosen above.
      BusinessRules.CheckRules();
      GenerateName();
    }

    private void DataPortal_Fetch(Guid id)
    {
      string fileName = GetFileName(id);

      var ds = new DsBackupTask();
      // Each file holds the single row written by WriteXml, and only row 0 is read.
      ds.ReadXml(fileName, XmlReadMode.InferSchema);

      DsBackupTask.BackupTaskDataTable table = ds.BackupTask;

      DsBackupTask.BackupTaskRow row = table[0];
      m_id = row.Id;
      m_name = row.Name;
      m_instanceName = row.InstanceName;
      m_databaseName = row.DatabaseName;
      m_integratedSecurity = row.IntegratedSecurity;
      m_userName = row.UserName;
      // Decrypted with the current user's data protection; see UnprotectPassword for values that
      // cannot be decrypted.
      m_password = UnprotectPassword(row.Password);
      m_destinationFolder = row.DestinationFolder;
      m_deleteBackupsOlderThanXDays = row.DeleteBackupsOlderThanXDays;
      m_appendTimestamp = row.AppendTimestamp;
      // Enums are stored as their integer values, so renumbering CompressionType or
      // ScheduleFrequency would change what saved files mean.
      m_compressionType = (CompressionType)row.CompressionType;
      m_isScheduledTask = row.IsScheduledTask;
      m_startTime = row.StartTime;
      m_scheduleFrequency = (ScheduleFrequency)row.ScheduleFrequency;
      m_maxNumberOfBackupsPerDay = row.MaxNumberOfBackupsPerDay;
    }

    protected override void DataPortal_Insert()
    {
      // Insert and Update share WriteXml, which replaces the whole file.
      WriteXml();
    }

    protected override void DataPortal_Update()
    {
      WriteXml();
    }

    private void WriteXml()
    {
      var ds = new DsBackupTask();

      DsBackupTask.BackupTaskDataTable table = ds.BackupTask;

      // Each string field is trimmed in place as it is copied, so the object in memory matches the
      // saved file.
      DsBackupTask.BackupTaskRow row = table.NewBackupTaskRow();
      row.Id = m_id;
      row.Name = (m_name = m_name.Trim());
      row.InstanceName = (m_instanceName = m_instanceName.Trim());
      row.DatabaseName = (m_databaseName = m_databaseName.Trim());
      row.IntegratedSecurity = m_integratedSecurity;
      row.UserName = (m_userName = m_userName.Trim());
      // The trimmed password is encrypted, so the file holds Base64 text instead of the password.
      row.Password = ProtectPassword(m_password = m_password.Trim());
      row.DestinationFolder = (m_destinationFolder = m_destinationFolder.Trim());
      row.DeleteBackupsOlderThanXDays = m_deleteBackupsOlderThanXDays;
      row.AppendTimestamp = m_appendTimestamp;
      row.CompressionType = (int)m_compressionType;
      row.IsScheduledTask = m_isScheduledTask;
      row.StartTime = m_startTime;
      row.ScheduleFrequency = (int)m_scheduleFrequency;
      row.MaxNumberOfBackupsPerDay = m_maxNumberOfBackupsPerDay;

      table.AddBackupTaskRow(row);

      string fileName = FileName;
      string folder = Path.GetDirectoryName(fileName);
      // CreateDirectory does nothing when the folder already exists, so the first save creates it
      // and later saves overwrite the file.
      Directory.CreateDirectory(folder);
      ds.WriteXml(fileName);
    }

    /// <summary>
    /// Encrypts the password for the task file with the data protection of the current user, the
    /// user whose scheduled task reads it back.
    /// </summary>
    private static string ProtectPassword(string password)
    {
      byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
      return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Decrypts a password written by ProtectPassword. A task file saved before passwords were
    /// encrypted holds it as plain text, which is returned as it stands.
    /// </summary>
    private static string UnprotectPassword(string storedPassword)
    {
      try
      {
        // FormatException covers text that is not Base64. CryptographicException covers Base64
        // that this user cannot decrypt, such as a value protected under another Windows account.
        // In that case the Base64 text itself becomes the password.
        byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(storedPassword), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
      }
      catch (FormatException)
      {
        return storedPassword;
      }
      catch (CryptographicException)
      {
        return storedPassword;
      }
    }

    protected override void DataPortal_DeleteSelf()
    {
      // The instance's own Guid goes through the same path as the static DeleteBackupTask.
      DataPortal_Delete(m_id);
    }

    private void DataPortal_Delete(Guid id)
    {
      // The scheduler job is removed first; it is found by Guid, so no job is left pointing at a
      // deleted file.
      DeleteScheduledTask(id);

      var backupTaskFileName = GetFileName(id);
      // File.Delete raises no error when the file is missing, so a task that has no log yet is
      // still deleted.
      File.Delete(backupTaskFileName);

      // The log file's path is derived from the task file's path.
      var backupLogItemsFileName = BackupLogItems.GetFileName(backupTaskFileName);
      File.Delete(backupLogItemsFileName);
    }

    #endregion

    #region Scheduled Task

    public void CreateOrUpdateScheduledTask()
    {
      using (TaskService taskService = new TaskService())
      {
        string scheduledTaskName = ScheduledTaskName;

        // If the job was found by Guid but the task has been renamed, the old job is deleted and a
        // new definition is registered under the new name.
        var task = GetTask(taskService, m_id);
        if (task != null && task.Name != scheduledTaskName)
        {
          taskService.RootFolder.DeleteTask(task.Name, true);
          task = null;
        }

        TaskDefinition td = task != null
          ? task.Definition
          : taskService.NewTask();

        td.RegistrationInfo.Description = ScheduledTaskDescription;
        TriggerCollection triggers = td.Triggers;

        // Fires every day; hourly schedules add a repetition pattern to this same trigger.
        var trigger = new DailyTrigger(1);
        // Example: a StartTime of 08:00 on any date gives today at 08:00.
        trigger.StartBoundary = DateTime.Today.Add(m_startTime.TimeOfDay);

        if (m_scheduleFrequency != ScheduleFrequency.EveryDay)
        {
          Microsoft.Win32.TaskScheduler.RepetitionPattern rp = trigger.Repetition;
          rp.Interval = RepetitionInterval;
          rp.Duration = RepetitionDuration;
        }

        // Clearing the triggers and actions makes a reused definition end up with exactly one of
        // each.
        triggers.Clear();
        triggers.Add(trigger);

        string exePath = GetExePath();

        td.Actions.Clear();
        // The Guid argument tells the executable which task file to run.
        var action = new ExecAction(exePath, m_id.ToString(), null);

        td.Actions.Add(action);

        // Registering under the same name in the root folder updates an existing job or creates a
        // new one.
        taskService.RootFolder.RegisterTaskDefinition(scheduledTaskName, td);
      }
    }

    public static void DeleteAllScheduledTasks()
    {
      using (TaskService taskService = new TaskService())
      {
        var tasks = taskService.RootFolder.GetTasks(null);
        foreach (var task in tasks)
        {
          var name = task.Name;
          // Only jobs whose names start with the StringsBtb.BakTracker prefix are removed; other
          // scheduler jobs are left alone.
          if (!name.StartsWith(StringsBtb.BakTracker)) continue;

          taskService.RootFolder.DeleteTask(name, true);
        }
      }
    }

    public bool DeleteScheduledTask()
    {
      return DeleteScheduledTask(m_id);
    }

    public bool DeleteScheduledTask(Guid id)
    {
      using (TaskService taskService = new TaskService())
      {
        Microsoft.Win32.TaskScheduler.Task task = GetTask(taskService, id);

        // Returns false when no job carries this Guid, so deleting a task that was never scheduled
        // still succeeds.
        if (task == null) return false;
        taskService.RootFolder.DeleteTask(task.Name, true);
      }
      return true;
    }

    private static Microsoft.Win32.TaskScheduler.Task GetTask(TaskService taskService, Guid id)
    {
      var collection = taskService.RootFolder.GetTasks(null);
      foreach (var task in collection)
      {
        var name = task.Name;
        // The name must end with the Guid and a closing parenthesis, as written by
        // ScheduledTaskName. The substring takes the 36 characters before the last one; for a
        // 50-character name, that is indexes 13 to 48.
        if (name.Length <= 38) continue;
        var idString = name.Substring(name.Length - 37, 36);
        Guid taskId;
        if (!Guid.TryParse(idString, out taskId)) continue;
        if (taskId == id) return task;
      }
      return null;
    }

    private TimeSpan RepetitionInterval
    {
      get
      {
        // Only the hourly frequencies have an interval; any other value yields TimeSpan.Zero.
        switch (m_scheduleFrequency)
        {
          case ScheduleFrequency.EveryHour: return new TimeSpan(1, 0, 0);
          case ScheduleFrequency.Every2Hours: return new TimeSpan(2, 0, 0);
        }
        return TimeSpan.Zero;
      }
    }

    private TimeSpan RepetitionDuration
    {
      get
      {
        // Example: EveryHour with a limit of 3 gives 3 hours, and Every2Hours with a limit of 5
        // gives 10 hours.
        if (m_maxNumberOfBackupsPerDay == 0) return TimeSpan.Zero;

        switch (m_scheduleFrequency)
        {
          case ScheduleFrequency.EveryHour: return new TimeSpan(m_maxNumberOfBackupsPerDay, 0, 0);
          case ScheduleFrequency.Every2Hours: return new TimeSpan(m_maxNumberOfBackupsPerDay * 2, 0, 0);
        }
        return TimeSpan.Zero;
      }
    }

    public string ScheduledTaskName
    {
      // Gives "<prefix> - <name> (<guid>)". GetTask depends on the Guid being last and in its
      // 36-character form.
      get { return string.Format("{0} - {1} ({2})", StringsBtb.BakTracker, m_name, m_id); }
    }

    private string ScheduledTaskDescription
    {
      get
      {
        return string.Format(
          StringsBtb.TaskDescription, m_instanceName, m_databaseName, m_destinationFolder);
      }
    }

    private string GetExePath()
    {
      // The executable is expected in the same folder as this assembly.
      string locationPath = Assembly.GetExecutingAssembly().Location;
      string folder = Path.GetDirectoryName(locationPath);
      string exePath = Path.Combine(folder, "RalnoVel.BakTracker.exe");

      return exePath;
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
