/*
 * Compression formats a backup file may use, stored as integer values.
 */
namespace RalnoVel.BakTracker.Business
{
    public enum CompressionType : int
    {
        None      = 0,
        SevenZip  = 1,
        Zip       = 2
    }
}
