/*
 * Holds the settings for restoring a backup file to a local SQL Server instance: the instance,
 * database, credentials and backup file. A new object comes from NewRestoreTask through
 * DataPortal.Create into DataPortal_Create. That step swaps the default instance name for the
 * first locally listed instance when the default is absent, then runs every rule. The rules check
 * the instance through SqlHelper and require a user name and password only under SQL
 * authentication. A Dependency rule re-checks both when IntegratedSecurity changes. CopyFrom
 * pre-fills the connection settings from a BackupTask.
 */
using Csla;
using Csla.Rules;
using Csla.Rules.CommonRules;
using Softbiz.Business;
using Softbiz.Business.Csla;

namespace RalnoVel.BakTracker.Business
{
    [System.Serializable]
    public class RestoreTask : CoreBusinessBase<RestoreTask>
    {
        public static readonly Csla.PropertyInfo<string> InstanceNameProperty = RP(p => p.InstanceName, StringsBiz.InstanceName);

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string InstanceName
        {
            get { return GetProperty(InstanceNameProperty, m_instanceName); }
            set { SetProperty(InstanceNameProperty, ref m_instanceName, value); }
        }

        /// <summary>
        /// Default instance name; DataPortal_Create replaces it when SqlHelper lists instances and
        /// none matches this name.
        /// </summary>
        private string m_instanceName = "RalnoVel";

        public static readonly Csla.PropertyInfo<string> DatabaseNameProperty = RP(p => p.DatabaseName, StringsBiz.DatabaseName);

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string DatabaseName
        {
            get { return GetProperty(DatabaseNameProperty, m_databaseName); }
            set { SetProperty(DatabaseNameProperty, ref m_databaseName, value); }
        }

        private string m_databaseName = "CadTracker";

        public static readonly Csla.PropertyInfo<bool> IntegratedSecurityProperty = RP(p => p.IntegratedSecurity, StringsBiz.IntegratedSecurity);

        public bool IntegratedSecurity
        {
            get { return GetProperty(IntegratedSecurityProperty, m_integratedSecurity); }
            set { SetProperty(IntegratedSecurityProperty, ref m_integratedSecurity, value); }
        }

        private bool m_integratedSecurity = false;

        public static readonly Csla.PropertyInfo<string> UserNameProperty = RP(p => p.UserName, StringsBiz.UserName);

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string UserName
        {
            get { return GetProperty(UserNameProperty, m_userName); }
            set { SetProperty(UserNameProperty, ref m_userName, value); }
        }

        private string m_userName = "sa";

        public static readonly Csla.PropertyInfo<string> PasswordProperty = RP(p => p.Password, StringsBiz.Password);

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string Password
        {
            get { return GetProperty(PasswordProperty, m_password); }
            set { SetProperty(PasswordProperty, ref m_password, value); }
        }

        private string m_password = "PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Reads the backing fields directly and connects to master on the local server "." rather
        /// than to DatabaseName, so the connection does not depend on the target database existing.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return DatabaseHelper.FormatConnectionString(".", m_instanceName, "master", m_integratedSecurity, m_userName, m_password);
            }
        }

        public static readonly Csla.PropertyInfo<string> BackupFileNameProperty = RP(p => p.BackupFileName, StringsBtb.BackupFileName);

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(255)]
        public string BackupFileName
        {
            get { return GetProperty(BackupFileNameProperty, m_backupFileName); }
            set { SetProperty(BackupFileNameProperty, ref m_backupFileName, value); }
        }

        private string m_backupFileName = string.Empty;

        /// <summary>
        /// Lowers the extension before comparing, so "Sales.BAK.ZIP" gives ".zip" and true,
        /// "Sales.bak" gives false, and a name with no extension gives false.
        /// </summary>
        public bool IsBackUpFileCompressed
        {
            get
            {
                if (m_backupFileName == string.Empty)
                    return false;

                string ext = System.IO.Path.GetExtension(m_backupFileName);
                if (string.IsNullOrEmpty(ext))
                    return false;

                ext = ext.ToLower();
                return ext == ".7z" || ext == ".zip";
            }
        }

        /// <summary>
        /// Plain auto-property outside the registered properties, so setting it runs no business
        /// rules, and CopyFrom leaves it unchanged.
        /// </summary>
        public bool DropDatabase { get; set; }

        /// <summary>
        /// Flags InstanceName when it names no local instance. A name that is blank after trimming
        /// adds no error here, and every name passes when SqlHelper cannot list instances.
        /// </summary>
        private class ValidateInstanceNameRule : Csla.Rules.BusinessRule
        {
            protected override void Execute(Csla.Rules.RuleContext context)
            {
                var restoreTask = (RestoreTask)context.Target;

                string instanceName = restoreTask.m_instanceName.Trim();
                if (instanceName == string.Empty)
                    return;

                // Do not check for the connection just the instance. OSQL first try to connect with the
                // default instance name what takes additional time.
                if (SqlHelper.InstanceNameExists(instanceName))
                    return;

                string message = string.Format(StringsBtb.InstanceDoesNotExist, instanceName);
                context.AddErrorResult(InstanceNameProperty, message);
            }
        }

        /// <summary>
        /// Requires a user name that is not blank after trimming, but only under SQL
        /// authentication; with integrated security the value is not checked.
        /// </summary>
        private class ValidateUserNameRule : Csla.Rules.BusinessRule
        {
            protected override void Execute(Csla.Rules.RuleContext context)
            {
                var restoreTask = (RestoreTask)context.Target;

                if (restoreTask.m_integratedSecurity)
                    return;

                string userName = restoreTask.m_userName.Trim();
                if (userName == string.Empty)
                    context.AddErrorResultRequiredRule(UserNameProperty);
            }
        }

        /// <summary>
        /// Same check as the user name rule, applied to Password.
        /// </summary>
        private class ValidatePasswordRule : Csla.Rules.BusinessRule
        {
            protected override void Execute(Csla.Rules.RuleContext context)
            {
                var restoreTask = (RestoreTask)context.Target;

                if (restoreTask.m_integratedSecurity)
                    return;

                string password = restoreTask.m_password.Trim();
                if (password == string.Empty)
                    context.AddErrorResultRequiredRule(PasswordProperty);
            }
        }

        /// <summary>
        /// Private, so instances come only through NewRestoreTask and the data portal.
        /// </summary>
        private RestoreTask()
        { }

        /// <summary>
        /// If the default instance is missing and instances can be listed, the first listed one is
        /// taken. If none can be listed, InstanceNameExists returns true and the default stays.
        /// </summary>
        protected override void DataPortal_Create()
        {
            if (!SqlHelper.InstanceNameExists(m_instanceName))
            {
                string[] instanceNames = SqlHelper.TryGetInstanceNames();
                if (instanceNames != null && instanceNames.Length > 0)
                    m_instanceName = instanceNames[0];
            }

            // Runs all rules at once so a new object reports its errors before anything is edited.
            BusinessRules.CheckRules();
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();

            // Re-runs the UserName and Password rules whenever IntegratedSecurity changes, so
            // their required errors appear or clear along with that flag.
            BusinessRules.AddRule(new Dependency(IntegratedSecurityProperty, UserNameProperty, PasswordProperty));
            // Each rule is attached to the property whose errors it reports.
            BusinessRules.AddRule(new ValidateInstanceNameRule() { PrimaryProperty = InstanceNameProperty });
            BusinessRules.AddRule(new ValidateUserNameRule() { PrimaryProperty = UserNameProperty });
            BusinessRules.AddRule(new ValidatePasswordRule() { PrimaryProperty = PasswordProperty });
        }

        protected override string FriendlyNameSingular
        {
            get { return StringsBtb.RestoreTask; }
        }

        protected override string FriendlyNamePlural
        {
            get { return StringsBtb.RestoreTasks; }
        }

        /// <summary>
        /// Goes through the public setters, so rules run for each copied value; BackupFileName and
        /// DropDatabase keep their current values.
        /// </summary>
        public void CopyFrom(BackupTask backupTask)
        {
            InstanceName = backupTask.InstanceName;
            DatabaseName = backupTask.DatabaseName;
            IntegratedSecurity = backupTask.IntegratedSecurity;
            UserName = backupTask.UserName;
            Password = backupTask.Password;
        }

        public static RestoreTask NewRestoreTask()
        {
            // Runs DataPortal_Create, which picks an instance and checks rules before the object
            // is returned.
            return DataPortal.Create<RestoreTask>();
        }
    }
}
