using System;

namespace RalnoVel.BakTracker.Business
{
    /// <summary>
    /// Flags: Success (0) means no bit is set, and several errors can be combined.
    /// </summary>
    [Flags]
    public enum BackupResult
    {
        Success               = 0,
        Error                 = 1,
        DatabaseError         = 2,
        TransactionLogError   = 4,
        DeleteOldBackupsError = 8,
        CompressionError      = 16
    }
}
