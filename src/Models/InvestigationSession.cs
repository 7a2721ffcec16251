using System;

namespace PridaNix.Models;

public sealed class InvestigationSession
{
    public string Version { get; set; } = "1";
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";

    /// <summary>"Online database" or "Backup/offline file".</summary>
    public string SourceMode { get; set; } = "Online database";

    /// <summary>Path to .bak or transaction log file (SourceMode = Backup/offline file).</summary>
    public string SourceFilePath { get; set; } = "";

    /// <summary>Whether the "Use duration" radio was active when saved.</summary>
    public bool FilterUseDuration { get; set; } = true;
    public string FilterDuration { get; set; } = "Last 1 Hour";
    public DateTime? FilterStartTime { get; set; }
    public DateTime? FilterEndTime { get; set; }
    public string FilterStartTimeText { get; set; } = "";
    public string FilterEndTimeText { get; set; } = "";

    public string FilterTable { get; set; } = "";
    public string FilterLogin { get; set; } = "";
    public string FilterTransactionId { get; set; } = "";
    public string FilterLsn { get; set; } = "";
    public string SearchText { get; set; } = "";
    public bool ExcludeSystemTransactions { get; set; } = true;
}
