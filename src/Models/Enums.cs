/*
 * Enumerations for log sources, transaction status, recovery type and license edition.
 */
namespace PridaNix.Models
{
    public enum LogSourceType { OnlineDatabase, LogFile, BackupFile, OfflineTransactionLog }

    public enum TransactionStatus { Active, Committed, RolledBack }

    public enum RecoveryType { Undo, Redo, PointInTime }

    public enum LicenseEdition { Trial, Standard, Enterprise, Pilot }
}
