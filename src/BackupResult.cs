/*
 * Lists the outcomes a backup can record as bit flags, and adds helpers that give each outcome a
 * display name and build a display list.
 */
using System;
using Softbiz.Business;

namespace RalnoVel.BakTracker.Business
{
    [Flags]
    public enum BackupResult
    {
        /// <summary>
        /// By implicit numbering Success is 0 and Error is 1; the named values after them are
        /// powers of two.
        /// </summary>
        Success,
        Error,
        DatabaseError = 2,
        TransactionLogError = 4,
        DeleteOldBackupsError = 8,
        CompressionError = 16,
    }

    public static class BackupResultExtensions
    {
        public static DisplayValueItems GetList(this BackupResult value)
        {
            return DisplayValueItems.GetList<BackupResult>(GetFriendlyName);
        }

        public static string GetFriendlyName(this BackupResult value)
        {
            // Only single values match a case. A combination such as DatabaseError |
            // CompressionError (18) matches none and returns an empty string.
            switch (value)
            {
                case BackupResult.Success: return StringsBtb.Success;
                case BackupResult.Error: return StringsBtb.Error;
                case BackupResult.DatabaseError: return StringsBtb.DatabaseError;
                case BackupResult.TransactionLogError: return StringsBtb.TransactionLogError;
                case BackupResult.DeleteOldBackupsError: return StringsBtb.DeleteOldBackupsError;
                case BackupResult.CompressionError: return StringsBtb.CompressionError;
            }
            return String.Empty;
        }
    }
}
