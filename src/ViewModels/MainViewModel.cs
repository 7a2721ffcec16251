/*
 * Drives the main window of a SQL Server transaction log viewer. It keeps a saved server list and
 * reads a database's log, either online or from .ldf, .bak or .trn files, through
 * TransactionLogService. ReadLogAsync fills the master lists _allLogEntries and _allTransactions,
 * and ApplyFilters derives the visible entries, schema changes, transactions, table tree and
 * summary from them without querying again. Selecting an entry or transaction starts background
 * work that decodes column values and asks RecoveryService for undo, redo, point-in-time or
 * isolation scripts, and sequence counters discard results that arrive after a newer request. The
 * flags _suppressServerAutoConnect, _syncingSourceMode and _suppressObjectSelection are raised
 * around assignments made by the code itself, so setters do not reconnect, reset the source or
 * refilter at those moments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Windows.Threading;
using Microsoft.Win32;
using PridaNix.Helpers;
using PridaNix.Models;
using PridaNix.Services;
using PridaNix.Views;

namespace PridaNix.ViewModels
{
    /// <summary>
    /// Setters use the bool returned by SetProperty from ViewModelBase as the "value changed"
    /// signal when they skip side effects; other setters run their side effects on every
    /// assignment. Derived read-only properties are raised by hand with OnPropertyChanged wherever
    /// one of their inputs changes.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Forty-eight half-hour labels starting at midnight, formatted with the current culture's
        /// AM/PM designator. In an English culture index 0 is "12:00 AM", index 3 is "1:30 AM" and
        /// index 47 is "11:30 PM". DateTime.Today is read once at type initialization, but only its
        /// time part reaches the text.
        /// </summary>
        public static readonly string[] TimeOptions = Enumerable.Range(0, 48)
            .Select(i => DateTime.Today.AddMinutes(i * 30).ToString("h:mm tt")).ToArray();

        /// <summary>
        /// Apart from the first item, these labels must match the case labels in ResolveDuration
        /// character for character, because any text that does not match falls back to the last
        /// hour there.
        /// </summary>
        public static readonly string[] DurationOptions =
        {
            DurationAllAvailable,"Last 1 Hour","Last 2 Hours","Last 3 Hours","Last 4 Hours","Last 5 Hours","Last 6 Hours"
        };

        /// <summary>
        /// Declared as a const, so it can be used in the DurationOptions initializer above its
        /// declaration. IsAllAvailableDuration compares against it ignoring case.
        /// </summary>
        public const string DurationAllAvailable = "All available";

        /// <summary>
        /// Each source mode string is both the text shown in the picker and the value compared in
        /// SelectedSourceMode, BrowseForFile, ClearSourceFile and LoadInvestigation, so editing a
        /// label changes behaviour as well as display.
        /// </summary>
        public const string SourceOnline = "Online database";
        public const string SourceLdf = "Transaction log (.ldf)";
        public const string SourceBak = "Full backup (.bak)";
        public const string SourceTrn = "Log backup (.trn)";
        /// <summary>
        /// LoadInvestigation checks a saved mode against this array. When the saved text is not one
        /// of these four, it infers the mode from the file extension instead.
        /// </summary>
        public static readonly string[] SourceModes = { SourceOnline, SourceLdf, SourceBak, SourceTrn };

        // --- State fields ---
        private string _connectionString;
        private string _serverDisplayName;
        private bool _isConnected;
        /// <summary>
        /// Raised while the code itself sets LogObjectNode.IsSelected, so
        /// OnLogObjectSelectionChanged ignores those events instead of re-running its exclusion
        /// rules and ApplyFilters once per node.
        /// </summary>
        private bool _suppressObjectSelection;
        private SavedServer _selectedSavedServer;
        /// <summary>
        /// Raised around programmatic assignments to SelectedSavedServer, so its setter only
        /// records the selection and does not call SetConnection a second time.
        /// </summary>
        private bool _suppressServerAutoConnect;
        private ObservableCollection<string> _databases;
        private string _selectedDatabase;
        private LogSourceType _sourceType;
        private string _sourceFilePath;
        /// <summary>
        /// Raised while the code sets SelectedSourceMode. The setter then stores the mode without
        /// clearing the source file or rewriting StatusText, and ClearSourceFile leaves the mode
        /// alone.
        /// </summary>
        private bool _syncingSourceMode;
        private string _selectedSourceMode;
        private string _filterTable;
        private string _filterLogin;
        private string _searchText;
        private bool _showInserts;
        private bool _showUpdates;
        private bool _showDeletes;
        private bool _showDdl;
        private bool _showTransactions;
        /// <summary>
        /// Master list of every entry kept after a read or added by the monitor. ReadLogAsync
        /// stores it newest-first, and every visible collection is filtered from it.
        /// </summary>
        private List<LogEntry> _allLogEntries;
        /// <summary>
        /// Transactions for the master list. ApplyFilters and MonitorTickAsync rebuild it, and
        /// GeneratePointInTimeAsync prefers it over the filtered Transactions collection.
        /// </summary>
        private List<TransactionInfo> _allTransactions;
        private ObservableCollection<LogEntry> _logEntries;
        private ObservableCollection<LogEntry> _schemaChanges;
        private LogEntry _selectedSchemaChange;
        private ObservableCollection<TransactionInfo> _transactions;
        private TransactionInfo _selectedTransaction;
        private ObservableCollection<LogEntry> _selectedTransactionEntries;
        private LogEntry _selectedLogEntry;
        private string _rowUndoScript;
        private string _rowRedoScript;
        private string _rowDetailInfo;
        private int _rowScriptTab;
        private bool _isRowScriptLoading;
        private string _rowScriptLoadingMessage;
        /// <summary>
        /// Incremented at the start of each LoadRowScriptsAsync call. A call whose number is no
        /// longer current stops writing results, so only the most recently selected entry's scripts
        /// appear.
        /// </summary>
        private int _rowScriptSeq;
        private LogSummary _summary;
        private string _totalEntriesDisplay;
        private string _insertsDisplay;
        private string _updatesDisplay;
        private string _deletesDisplay;
        private string _logSizeDisplay;
        private bool _isPitPanelOpen;
        private bool _isTxnRecoveryPanelOpen;
        private string _recoveryScript;
        private DateTime _pointInTimeTarget;
        private string _pointInTimeTable;
        private ObservableCollection<string> _affectedTables;
        private ObservableCollection<string> _filterTables;
        private ObservableCollection<string> _availableLogins;
        private ObservableCollection<ColumnChange> _selectedEntryChanges;
        private LogEntryDetail _selectedEntryDetail;
        private string _hexViewContent;
        private string _changeInfoText;
        private ObservableCollection<RowHistoryChain> _rowHistories;
        private RowHistoryChain _selectedHistory;
        private ObservableCollection<RowHistoryEntry> _selectedHistoryEntries;
        private int _isolatedCount;
        private bool _isMonitoring;
        private int _monitorIntervalSeconds;
        /// <summary>
        /// Highest LSN the monitor has seen, compared as an ordinal string. It is passed to
        /// ReadNewEntriesAsync as the lower bound and replaced by the maximum that call returns.
        /// </summary>
        private string _lastMonitorLsn;
        /// <summary>
        /// Last RowId handed out. New monitor entries get consecutive numbers above the largest
        /// RowId already loaded.
        /// </summary>
        private long _monitorBaseRowId;
        /// <summary>
        /// Set for the duration of one poll. A tick that fires while a poll is still awaiting the
        /// database returns at once, so polls do not overlap.
        /// </summary>
        private bool _monitorBusy;
        private ObservableCollection<LogEntry> _monitorEntries;
        private string _monitorStatus;
        /// <summary>
        /// Holds the number of monitor entries that passed the monitor filters on the last
        /// ApplyMonitorFilters run, not a running total of everything received.
        /// </summary>
        private long _monitorTotalNew;
        private DispatcherTimer _monitorTimer;
        /// <summary>
        /// Raw buffer of everything the monitor has received, before noise stripping and monitor
        /// filters. It is readonly, so ClearAll empties it in place.
        /// </summary>
        private readonly List<LogEntry> _allMonitorEntries;
        private string _monitorFilterTable;
        private string _monitorFilterLogin;
        private string _monitorFilterTransactionId;
        private bool _monitorFilterUseDuration;
        private string _monitorFilterDuration;
        private DateTime? _monitorFilterStartTime;
        private string _monitorFilterStartTimeText;
        private DateTime? _monitorFilterEndTime;
        private string _monitorFilterEndTimeText;
        private bool _isLoading;
        private string _loadingMessage;
        private string _statusText;
        private int _selectedTabIndex;
        private bool _isTrial;
        private string _trialText;
        /// <summary>
        /// One token source per log read. Starting another read cancels the previous token, which
        /// also stops the SQL preview enrichment that the earlier read started.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Generation number for EnrichSqlTextsAsync. A newer run makes an older one stop before
        /// its next step and keeps the older one from touching StatusText.
        /// </summary>
        private int _sqlEnrichSeq;

        // --- Connection properties ---
        public string ConnectionString { get => _connectionString; set => SetProperty(ref _connectionString, value); }

        /// <summary>
        /// ConnectedServerLabel is computed from this name, so it is raised again here.
        /// </summary>
        public string ServerDisplayName
        {
            get => _serverDisplayName;
            set { SetProperty(ref _serverDisplayName, value); OnPropertyChanged(nameof(ConnectedServerLabel)); }
        }

        /// <summary>
        /// WindowTitle, IsNotConnected and ConnectedServerLabel all read IsConnected.
        /// ConnectButtonText also depends on it but is raised separately by SetConnection and
        /// Disconnect.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                SetProperty(ref _isConnected, value);
                OnPropertyChanged(nameof(WindowTitle));
                OnPropertyChanged(nameof(IsNotConnected));
                OnPropertyChanged(nameof(ConnectedServerLabel));
            }
        }

        public bool IsNotConnected => !IsConnected;

        public string ConnectedServerLabel => IsConnected ? ServerDisplayName : "No server connected";

        public ObservableCollection<SavedServer> SavedServers { get; }
        public ObservableCollection<LogObjectNode> LogObjects { get; }
        /// <summary>
        /// Both flags are computed on read, so code that adds or removes items raises them
        /// explicitly: RebuildLogObjects, ClearLogObjects, AddServer and RemoveServer.
        /// </summary>
        public bool HasLogObjects => LogObjects.Count > 0;
        public bool HasSavedServers => SavedServers.Count > 0;

        /// <summary>
        /// Picking a server in the list connects to it immediately, unless the code is making the
        /// selection itself during a connect.
        /// </summary>
        public SavedServer SelectedSavedServer
        {
            get => _selectedSavedServer;
            set
            {
                // Returns when the value is unchanged or null, so deselecting the list never
                // disconnects.
                if (!SetProperty(ref _selectedSavedServer, value) || value == null)
                    return;
                if (_suppressServerAutoConnect)
                    return;
                // Skips reconnecting when the item's NavDisplayName equals the current label
                // (ignoring case) and its connection string equals the active one exactly.
                if (IsConnected && ServerDisplayName.Equals(value.NavDisplayName, StringComparison.OrdinalIgnoreCase)
                    && ConnectionString.Equals(value.ConnectionString, StringComparison.Ordinal))
                    return;
                SetConnection(value);
            }
        }

        /// <summary>
        /// Rebuilt on every access as a servers.json file in an application subfolder of the
        /// per-user local application data folder. PersistServers creates that folder when it is
        /// missing.
        /// </summary>
        private static string ServersFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridaNix", "servers.json");

        // --- Theme ---
        public bool IsLightTheme => ThemeService.IsLight;
        /// <summary>
        /// Computed from ThemeService on read. NotifyThemeChanged raises all four when the theme
        /// switches.
        /// </summary>
        public bool IsDarkTheme => !ThemeService.IsLight;
        public string ThemeToggleLabel => ThemeService.IsLight ? "Switch to dark theme" : "Switch to light theme";
        public string ThemeModeLabel => ThemeService.IsLight ? "Light" : "Dark";

        // --- Properties ---
        public ObservableCollection<string> Databases
        {
            get => _databases;
            set => SetProperty(ref _databases, value);
        }

        /// <summary>
        /// Every assignment, changed or not, raises WindowTitle again and starts a fire-and-forget
        /// LoadFilterDropdownsAsync. That method returns at once when there is no connection or the
        /// name is empty.
        /// </summary>
        public string SelectedDatabase
        {
            get => _selectedDatabase;
            set { SetProperty(ref _selectedDatabase, value); OnPropertyChanged(nameof(WindowTitle)); _ = LoadFilterDropdownsAsync(); }
        }

        /// <summary>
        /// Holds either OnlineDatabase or a file type. ReadLogAsync chooses between the online and
        /// offline read from this value, not from SelectedSourceMode.
        /// </summary>
        public LogSourceType SourceType { get => _sourceType; set => SetProperty(ref _sourceType, value); }
        public string SourceFilePath { get => _sourceFilePath; set => SetProperty(ref _sourceFilePath, value); }

        /// <summary>
        /// Choosing the online mode clears any picked file. A file mode only updates the status;
        /// the file itself is chosen through BrowseForFile.
        /// </summary>
        public string SelectedSourceMode
        {
            get => _selectedSourceMode;
            set
            {
                if (!SetProperty(ref _selectedSourceMode, value))
                    return;
                if (_syncingSourceMode)
                    return;
                if (value == SourceOnline)
                    ClearSourceFile();
                else
                    StatusText = $"Log source: {value}. Click Browse to pick the file.";
            }
        }
        /// <summary>
        /// Unlike FilterLogin, this setter does not refilter. The new table applies on the next
        /// ApplyFilters run, such as ApplyFilterCommand or a checkbox change.
        /// </summary>
        public string FilterTable
        {
            get => _filterTable;
            set { SetProperty(ref _filterTable, value); }
        }
        /// <summary>
        /// Refilters only when the text actually changed, so clearing an already empty login does
        /// nothing further.
        /// </summary>
        public string FilterLogin
        {
            get => _filterLogin;
            set { if (SetProperty(ref _filterLogin, value)) ApplyFilters(); }
        }
        /// <summary>
        /// Applied when SearchCommand or another ApplyFilters run executes, not on each keystroke.
        /// </summary>
        public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
        /// <summary>
        /// Each checkbox refilters on every assignment, even when the value is unchanged.
        /// ClearFilters sets all five, so it triggers several full passes.
        /// </summary>
        public bool ShowInserts { get => _showInserts; set { SetProperty(ref _showInserts, value); ApplyFilters(); } }
        public bool ShowUpdates { get => _showUpdates; set { SetProperty(ref _showUpdates, value); ApplyFilters(); } }
        public bool ShowDeletes { get => _showDeletes; set { SetProperty(ref _showDeletes, value); ApplyFilters(); } }
        public bool ShowDdl { get => _showDdl; set { SetProperty(ref _showDdl, value); ApplyFilters(); } }
        public bool ShowTransactions { get => _showTransactions; set { SetProperty(ref _showTransactions, value); ApplyFilters(); } }

        public ObservableCollection<LogEntry> LogEntries { get => _logEntries; set => SetProperty(ref _logEntries, value); }
        public ObservableCollection<LogEntry> SchemaChanges { get => _schemaChanges; set => SetProperty(ref _schemaChanges, value); }
        public LogEntry SelectedSchemaChange
        {
            get => _selectedSchemaChange;
            set => SetProperty(ref _selectedSchemaChange, value);
        }

        public ObservableCollection<TransactionInfo> Transactions { get => _transactions; set => SetProperty(ref _transactions, value); }

        /// <summary>
        /// Selecting a transaction copies its entries into SelectedTransactionEntries and seeds the
        /// point-in-time table and time from it. Clearing the selection empties that list.
        /// </summary>
        public TransactionInfo SelectedTransaction
        {
            get => _selectedTransaction;
            set
            {
                SetProperty(ref _selectedTransaction, value);
                if (value != null)
                {
                    LoadTransactionDetails(value);
                    ApplyPitDefaultsFromTransaction(value);
                }
                else
                {
                    SelectedTransactionEntries.Clear();
                }

                OnPropertyChanged(nameof(HasSelectedTransaction));
                // With the transaction recovery panel open, a new selection regenerates the undo
                // script automatically. This is skipped while IsLoading is true, so it does not
                // start during another operation.
                if (value != null && IsTxnRecoveryPanelOpen && !IsLoading)
                    _ = GenerateUndoAsync();
            }
        }
        public bool HasSelectedTransaction => SelectedTransaction != null;
        public ObservableCollection<LogEntry> SelectedTransactionEntries
        {
            get => _selectedTransactionEntries;
            set => SetProperty(ref _selectedTransactionEntries, value);
        }
        /// <summary>
        /// Selecting an entry seeds the point-in-time defaults and starts LoadRowScriptsAsync
        /// without awaiting it. Older loads are discarded through _rowScriptSeq.
        /// </summary>
        public LogEntry SelectedLogEntry
        {
            get => _selectedLogEntry;
            set
            {
                SetProperty(ref _selectedLogEntry, value);
                if (value != null)
                {
                    ApplyPitDefaultsFromLogEntry(value);
                    _ = LoadRowScriptsAsync(value);
                }
                else
                {
                    // Clearing the selection stops the row spinner and empties both scripts and
                    // the detail line. SelectedEntryChanges is left as it is.
                    IsRowScriptLoading = false;
                    RowUndoScript = "";
                    RowRedoScript = "";
                    RowDetailInfo = "";
                }
            }
        }

        public string RowUndoScript { get => _rowUndoScript; set => SetProperty(ref _rowUndoScript, value); }
        public string RowRedoScript { get => _rowRedoScript; set => SetProperty(ref _rowRedoScript, value); }
        public string RowDetailInfo { get => _rowDetailInfo; set => SetProperty(ref _rowDetailInfo, value); }
        public int RowScriptTab { get => _rowScriptTab; set => SetProperty(ref _rowScriptTab, value); }
        public bool IsRowScriptLoading { get => _isRowScriptLoading; set => SetProperty(ref _isRowScriptLoading, value); }
        public string RowScriptLoadingMessage { get => _rowScriptLoadingMessage; set => SetProperty(ref _rowScriptLoadingMessage, value); }

        public LogSummary Summary { get => _summary; set => SetProperty(ref _summary, value); }
        public string TotalEntriesDisplay { get => _totalEntriesDisplay; set => SetProperty(ref _totalEntriesDisplay, value); }
        public string InsertsDisplay { get => _insertsDisplay; set => SetProperty(ref _insertsDisplay, value); }
        public string UpdatesDisplay { get => _updatesDisplay; set => SetProperty(ref _updatesDisplay, value); }
        public string DeletesDisplay { get => _deletesDisplay; set => SetProperty(ref _deletesDisplay, value); }
        public string LogSizeDisplay { get => _logSizeDisplay; set => SetProperty(ref _logSizeDisplay, value); }

        public bool IsPitPanelOpen { get => _isPitPanelOpen; set => SetProperty(ref _isPitPanelOpen, value); }
        public bool IsTxnRecoveryPanelOpen { get => _isTxnRecoveryPanelOpen; set => SetProperty(ref _isTxnRecoveryPanelOpen, value); }

        /// <summary>
        /// Falls back to a hint when no range is known: before any read it asks the user to read
        /// the log, and with entries but no first or last time it says no timestamps were found.
        /// Times use a 12-hour clock with AM/PM.
        /// </summary>
        public string LogDataRangeDisplay
        {
            get
            {
                if (Summary?.FirstEntryTime == null || Summary?.LastEntryTime == null)
                    return _allLogEntries.Count == 0 ? "Read Log to load data" : "No timestamps in loaded data";
                return $"{Summary.FirstEntryTime:yyyy-MM-dd hh:mm:ss tt}  →  {Summary.LastEntryTime:yyyy-MM-dd hh:mm:ss tt}";
            }
        }

        /// <summary>
        /// Uses the same null test as LogDataRangeDisplay. ApplySummary and ClearAll raise both
        /// properties.
        /// </summary>
        public bool HasLogDataRange =>
            Summary?.FirstEntryTime != null && Summary?.LastEntryTime != null;
        /// <summary>
        /// HasRecoveryScript is computed from the backing field, so it is raised again only when
        /// the text changes.
        /// </summary>
        public string RecoveryScript
        {
            get => _recoveryScript;
            set
            {
                if (SetProperty(ref _recoveryScript, value))
                    OnPropertyChanged(nameof(HasRecoveryScript));
            }
        }
        public bool HasRecoveryScript => !string.IsNullOrWhiteSpace(_recoveryScript);
        /// <summary>
        /// Single stored value behind the date, hour, minute and AM/PM pickers. When it changes,
        /// all four derived properties are raised so the pickers stay in step.
        /// </summary>
        public DateTime PointInTimeTarget
        {
            get => _pointInTimeTarget;
            set
            {
                if (SetProperty(ref _pointInTimeTarget, value))
                {
                    OnPropertyChanged(nameof(PointInTimeDate));
                    OnPropertyChanged(nameof(PointInTimeHour));
                    OnPropertyChanged(nameof(PointInTimeMinute));
                    OnPropertyChanged(nameof(PointInTimeAmPm));
                }
            }
        }
        /// <summary>
        /// Replaces only the date and keeps the time of day. For example, moving 3:45 PM on one day
        /// to another day keeps 3:45 PM.
        /// </summary>
        public DateTime PointInTimeDate
        {
            get => _pointInTimeTarget.Date;
            set
            {
                var next = value.Date + _pointInTimeTarget.TimeOfDay;
                if (next != _pointInTimeTarget)
                    PointInTimeTarget = next;
            }
        }
        public int PointInTimeHour
        {
            get
            {
                // Converts the 24-hour clock to a 12-hour display: hour 0 shows 12, hour 12 shows
                // 12 and hour 13 shows 1.
                int h = _pointInTimeTarget.Hour % 12;
                return h == 0 ? 12 : h;
            }
            set
            {
                // The chosen hour is clamped to 1–12 and combined with the current AM/PM half: 12
                // with AM gives hour 0 (midnight), 12 with PM gives 12 (noon), 3 with PM gives 15.
                // Minutes and seconds are kept. Because a new DateTime is built, milliseconds are
                // dropped and Kind becomes Unspecified.
                int displayHour = Math.Clamp(value, 1, 12);
                bool isPm = string.Equals(PointInTimeAmPm, "PM", StringComparison.OrdinalIgnoreCase);
                int hour24 = (displayHour % 12) + (isPm ? 12 : 0);
                PointInTimeTarget = new DateTime(
                    _pointInTimeTarget.Year, _pointInTimeTarget.Month, _pointInTimeTarget.Day,
                    hour24, _pointInTimeTarget.Minute, _pointInTimeTarget.Second);
            }
        }
        /// <summary>
        /// Clamped to 0–59, so a binding value such as 75 becomes 59. Hour and seconds are kept.
        /// </summary>
        public int PointInTimeMinute
        {
            get => _pointInTimeTarget.Minute;
            set
            {
                int minute = Math.Clamp(value, 0, 59);
                PointInTimeTarget = new DateTime(
                    _pointInTimeTarget.Year, _pointInTimeTarget.Month, _pointInTimeTarget.Day,
                    _pointInTimeTarget.Hour, minute, _pointInTimeTarget.Second);
            }
        }
        /// <summary>
        /// Switching halves moves the hour by twelve: 9:15 AM to PM gives 21:15, and 12:30 PM to AM
        /// gives 0:30. Choosing the half already in effect does nothing.
        /// </summary>
        public string PointInTimeAmPm
        {
            get => _pointInTimeTarget.Hour < 12 ? "AM" : "PM";
            set
            {
                bool wantPm = string.Equals(value, "PM", StringComparison.OrdinalIgnoreCase);
                bool isPm = _pointInTimeTarget.Hour >= 12;
                if (wantPm == isPm)
                    return;
                int hour = wantPm ? _pointInTimeTarget.Hour + 12 : _pointInTimeTarget.Hour - 12;
                if (hour < 0 || hour > 23)
                    return;
                PointInTimeTarget = new DateTime(
                    _pointInTimeTarget.Year, _pointInTimeTarget.Month, _pointInTimeTarget.Day,
                    hour, _pointInTimeTarget.Minute, _pointInTimeTarget.Second);
            }
        }
        /// <summary>
        /// Fixed item sources for the point-in-time pickers. Hours 1–12 match the PointInTimeHour
        /// display, and minutes 0–59 match its clamp.
        /// </summary>
        public IReadOnlyList<int> HourOptions { get; } = Enumerable.Range(1, 12).ToList();
        public IReadOnlyList<int> MinuteOptions { get; } = Enumerable.Range(0, 60).ToList();
        public IReadOnlyList<string> AmPmOptions { get; } = new[] { "AM", "PM" };
        public string PointInTimeTable { get => _pointInTimeTable; set => SetProperty(ref _pointInTimeTable, value); }
        public ObservableCollection<string> AffectedTables { get => _affectedTables; set => SetProperty(ref _affectedTables, value); }
        public ObservableCollection<string> FilterTables { get => _filterTables; set => SetProperty(ref _filterTables, value); }
        public ObservableCollection<string> AvailableLogins { get => _availableLogins; set => SetProperty(ref _availableLogins, value); }
        public ObservableCollection<ColumnChange> SelectedEntryChanges { get => _selectedEntryChanges; set => SetProperty(ref _selectedEntryChanges, value); }
        public LogEntryDetail SelectedEntryDetail { get => _selectedEntryDetail; set => SetProperty(ref _selectedEntryDetail, value); }
        public string HexViewContent { get => _hexViewContent; set => SetProperty(ref _hexViewContent, value); }
        public string ChangeInfoText { get => _changeInfoText; set => SetProperty(ref _changeInfoText, value); }
        public ObservableCollection<RowHistoryChain> RowHistories { get => _rowHistories; set => SetProperty(ref _rowHistories, value); }
        /// <summary>
        /// Changing the history selection reloads SelectedHistoryEntries from the chosen chain.
        /// </summary>
        public RowHistoryChain SelectedHistory { get => _selectedHistory; set { SetProperty(ref _selectedHistory, value); LoadHistoryEntries(); } }
        public ObservableCollection<RowHistoryEntry> SelectedHistoryEntries { get => _selectedHistoryEntries; set => SetProperty(ref _selectedHistoryEntries, value); }
        public int IsolatedCount { get => _isolatedCount; set => SetProperty(ref _isolatedCount, value); }
        public bool IsMonitoring { get => _isMonitoring; set => SetProperty(ref _isMonitoring, value); }
        public int MonitorIntervalSeconds { get => _monitorIntervalSeconds; set => SetProperty(ref _monitorIntervalSeconds, value); }
        public ObservableCollection<LogEntry> MonitorEntries { get => _monitorEntries; set => SetProperty(ref _monitorEntries, value); }
        public string MonitorStatus { get => _monitorStatus; set => SetProperty(ref _monitorStatus, value); }
        /// <summary>
        /// Computed from _monitorTotalNew, which has no setter, so ApplyMonitorFilters raises this
        /// property after updating the field.
        /// </summary>
        public string MonitorTotalNewDisplay => _monitorTotalNew.ToString("N0");
        public string MonitorFilterTable { get => _monitorFilterTable; set => SetProperty(ref _monitorFilterTable, value); }
        public string MonitorFilterLogin { get => _monitorFilterLogin; set => SetProperty(ref _monitorFilterLogin, value); }
        public string MonitorFilterTransactionId { get => _monitorFilterTransactionId; set => SetProperty(ref _monitorFilterTransactionId, value); }
        public bool MonitorFilterUseDuration { get => _monitorFilterUseDuration; set => SetProperty(ref _monitorFilterUseDuration, value); }
        public string MonitorFilterDuration { get => _monitorFilterDuration; set => SetProperty(ref _monitorFilterDuration, value); }
        public DateTime? MonitorFilterStartTime { get => _monitorFilterStartTime; set => SetProperty(ref _monitorFilterStartTime, value); }
        public string MonitorFilterStartTimeText { get => _monitorFilterStartTimeText; set => SetProperty(ref _monitorFilterStartTimeText, value); }
        public DateTime? MonitorFilterEndTime { get => _monitorFilterEndTime; set => SetProperty(ref _monitorFilterEndTime, value); }
        public string MonitorFilterEndTimeText { get => _monitorFilterEndTimeText; set => SetProperty(ref _monitorFilterEndTimeText, value); }

        /// <summary>
        /// On a change, asks WPF's CommandManager to re-query CanExecute, because most commands
        /// below are disabled while IsLoading is true.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set { if (SetProperty(ref _isLoading, value)) CommandManager.InvalidateRequerySuggested(); }
        }
        public string LoadingMessage { get => _loadingMessage; set => SetProperty(ref _loadingMessage, value); }
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
        public int SelectedTabIndex { get => _selectedTabIndex; set => SetProperty(ref _selectedTabIndex, value); }

        /// <summary>
        /// The title is the app name alone when disconnected. When connected it adds the server
        /// label and, if one is selected, the database after a slash.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return IsConnected
                    ? $"PridaNix — {ServerDisplayName}" + (string.IsNullOrEmpty(SelectedDatabase) ? "" : $" / {SelectedDatabase}")
                    : "PridaNix";
            }
        }

        public string ConnectButtonText => IsConnected ? "Change Server" : "Connect";
        public bool HasSourceFile => !string.IsNullOrEmpty(SourceFilePath);
        public bool HasLogEntries => LogEntries.Count > 0;
        public bool HasSchemaChanges => SchemaChanges.Count > 0;
        public bool HasTransactions => Transactions.Count > 0;
        public string SchemaChangesCountDisplay => SchemaChanges.Count.ToString("N0");
        /// <summary>
        /// Distinguishes between nothing having been read yet and entries that exist but contain no
        /// schema or truncate rows after filtering.
        /// </summary>
        public string EmptySchemaChangesMessage => _allLogEntries.Count == 0
            ? "No log entries — use New or Open connection to read the log."
            : "No Schema & Truncate entries (DDL / TRUNCATE) in the current filter window.";

        /// <summary>
        /// Builds the empty-grid message from the active text filters. For example, SearchText "
        /// orders " with FilterLogin "sa" gives: No log entries match search "orders", login sa.
        /// Clear search or click Reset. When only the checkboxes or the table tree hide everything,
        /// it falls back to "the current filters".
        /// </summary>
        public string EmptyLogEntriesMessage
        {
            get
            {
                if (_allLogEntries.Count == 0)
                    return "No log entries — use New or Open connection to read the log.";

                var reasons = new List<string>();
                if (!string.IsNullOrWhiteSpace(SearchText))
                    reasons.Add($"search \"{SearchText.Trim()}\"");
                if (!string.IsNullOrWhiteSpace(FilterTable))
                    reasons.Add($"table {FilterTable.Trim()}");
                if (!string.IsNullOrWhiteSpace(FilterLogin))
                    reasons.Add($"login {FilterLogin.Trim()}");
                string why = reasons.Count > 0 ? string.Join(", ", reasons) : "the current filters";
                return $"No log entries match {why}. Clear search or click Reset.";
            }
        }

        public bool IsTrial { get => _isTrial; set => SetProperty(ref _isTrial, value); }
        public string TrialText { get => _trialText; set => SetProperty(ref _trialText, value); }

        // --- Commands ---
        public RelayCommand ReadLogCommand { get; }
        /// <summary>
        /// Each command pairs an action with a CanExecute predicate. Most async actions are started
        /// with the task discarded, so their errors are handled inside those methods.
        /// </summary>
        public RelayCommand RefreshDatabasesCommand { get; }
        public RelayCommand ClearCommand { get; }
        public RelayCommand ApplyFilterCommand { get; }
        public RelayCommand ClearFilterCommand { get; }
        public RelayCommand GenerateUndoCommand { get; }
        public RelayCommand GenerateRedoCommand { get; }
        public RelayCommand GeneratePointInTimeCommand { get; }
        public RelayCommand OpenPitPanelCommand { get; }
        public RelayCommand ClosePitPanelCommand { get; }
        public RelayCommand OpenTxnRecoveryPanelCommand { get; }
        public RelayCommand CloseTxnRecoveryPanelCommand { get; }
        public RelayCommand CopyRecoveryScriptCommand { get; }
        public RelayCommand OpenRecoveryScriptCommand { get; }
        public RelayCommand ExportCsvCommand { get; }
        public RelayCommand ExportTransactionsCsvCommand { get; }
        public RelayCommand ExportSqlCommand { get; }
        public RelayCommand ExportHtmlCommand { get; }
        public RelayCommand ExportExcelCommand { get; }
        public RelayCommand BrowseFileCommand { get; }
        public RelayCommand ClearSourceFileCommand { get; }
        public RelayCommand SaveInvestigationCommand { get; }
        public RelayCommand LoadInvestigationCommand { get; }
        public RelayCommand SearchCommand { get; }
        public RelayCommand ViewDataChangesCommand { get; }
        public RelayCommand IsolateTransactionCommand { get; }
        public RelayCommand ClearIsolationCommand { get; }
        public RelayCommand GenerateIsolationUndoCommand { get; }
        public RelayCommand ToggleMonitorCommand { get; }
        public RelayCommand ApplyMonitorFilterCommand { get; }
        public RelayCommand ClearMonitorFilterCommand { get; }
        public RelayCommand CopyRowUndoCommand { get; }
        public RelayCommand CopyRowRedoCommand { get; }
        public RelayCommand OpenRowUndoCommand { get; }
        public RelayCommand OpenRowRedoCommand { get; }
        public RelayCommand ShowDataChangesForEntryCommand { get; }
        public RelayCommand RemoveServerCommand { get; }
        public RelayCommand ConnectToServerCommand { get; }
        public RelayCommand DisconnectCommand { get; }

        // --- Constructor ---
        public MainViewModel()
        {
            // Fields are assigned directly instead of through the properties, so no setter side
            // effects run during construction: no ApplyFilters, no LoadFilterDropdownsAsync and no
            // source reset. Inserts, updates and deletes start visible; DDL and transaction
            // boundary rows start hidden because their flags default to false.
            _connectionString = "";
            _serverDisplayName = "";
            SavedServers = new ObservableCollection<SavedServer>();
            LogObjects = new ObservableCollection<LogObjectNode>();
            _databases = new ObservableCollection<string>();
            _selectedDatabase = "";
            _sourceFilePath = "";
            _selectedSourceMode = SourceOnline;
            _filterTable = "";
            _filterLogin = "";
            _searchText = "";
            _showInserts = true;
            _showUpdates = true;
            _showDeletes = true;
            _allLogEntries = new List<LogEntry>();
            _allTransactions = new List<TransactionInfo>();
            _logEntries = new ObservableCollection<LogEntry>();
            _schemaChanges = new ObservableCollection<LogEntry>();
            _transactions = new ObservableCollection<TransactionInfo>();
            _selectedTransactionEntries = new ObservableCollection<LogEntry>();
            _rowUndoScript = "";
            _rowRedoScript = "";
            _rowDetailInfo = "";
            _rowScriptLoadingMessage = "Generating undo and redo scripts…";
            _totalEntriesDisplay = "0";
            _insertsDisplay = "0";
            _updatesDisplay = "0";
            _deletesDisplay = "0";
            _logSizeDisplay = "0 B";
            _recoveryScript = "";
            _pointInTimeTarget = DateTime.Now;
            _pointInTimeTable = "";
            _affectedTables = new ObservableCollection<string>();
            _filterTables = new ObservableCollection<string>();
            _availableLogins = new ObservableCollection<string>();
            _selectedEntryChanges = new ObservableCollection<ColumnChange>();
            _hexViewContent = "Select a log entry and click 'Load Details' to view binary content.";
            _changeInfoText = "";
            _rowHistories = new ObservableCollection<RowHistoryChain>();
            _selectedHistoryEntries = new ObservableCollection<RowHistoryEntry>();
            // Monitor defaults match what ClearMonitorFilters restores: a 5-second poll and a
            // one-hour duration window. The start and end texts are taken from the clock at
            // construction time.
            _monitorIntervalSeconds = 5;
            _lastMonitorLsn = "";
            _monitorEntries = new ObservableCollection<LogEntry>();
            _monitorStatus = "Stopped";
            _allMonitorEntries = new List<LogEntry>();
            _monitorFilterTable = "";
            _monitorFilterLogin = "";
            _monitorFilterTransactionId = "";
            _monitorFilterUseDuration = true;
            _monitorFilterDuration = "Last 1 Hour";
            _monitorFilterStartTime = DateTime.Today;
            _monitorFilterStartTimeText = DateTime.Now.AddHours(-1).ToString("h:mm tt");
            _monitorFilterEndTime = DateTime.Today;
            _monitorFilterEndTimeText = DateTime.Now.ToString("h:mm tt");
            _loadingMessage = "Working…";
            _statusText = "Ready";
            _trialText = "";

            // Commands
            ReadLogCommand = new RelayCommand(_ => _ = ReadLogAsync(), _ => IsConnected && !IsLoading);
            RefreshDatabasesCommand = new RelayCommand(_ => _ = LoadDatabasesAsync(), _ => IsConnected && !IsLoading);
            ClearCommand = new RelayCommand(_ => ClearAll(), _ => !IsLoading);
            ApplyFilterCommand = new RelayCommand(_ => ApplyFilters(), _ => !IsLoading);
            ClearFilterCommand = new RelayCommand(_ => ClearFilters(), _ => !IsLoading);
            GenerateUndoCommand = new RelayCommand(_ => _ = GenerateUndoAsync(), _ => SelectedTransaction != null && !IsLoading);
            GenerateRedoCommand = new RelayCommand(_ => _ = GenerateRedoAsync(), _ => SelectedTransaction != null && !IsLoading);
            // Point-in-time generation needs a chosen table. The panel itself opens only while
            // entries are visible.
            GeneratePointInTimeCommand = new RelayCommand(_ => _ = GeneratePointInTimeAsync(), _ => !string.IsNullOrEmpty(PointInTimeTable) && !IsLoading);
            OpenPitPanelCommand = new RelayCommand(_ => OpenPitPanel(), _ => HasLogEntries);
            ClosePitPanelCommand = new RelayCommand(_ => IsPitPanelOpen = false);
            OpenTxnRecoveryPanelCommand = new RelayCommand(_ => OpenTxnRecoveryPanel(), _ => HasTransactions);
            CloseTxnRecoveryPanelCommand = new RelayCommand(_ => IsTxnRecoveryPanelOpen = false);
            CopyRecoveryScriptCommand = new RelayCommand(_ => CopyToClipboard(RecoveryScript), _ => HasRecoveryScript);
            OpenRecoveryScriptCommand = new RelayCommand(_ => OpenRecoveryScript(), _ => HasRecoveryScript);
            ExportCsvCommand = new RelayCommand(_ => _ = ExportCsvAsync(), _ => LogEntries.Count > 0 && !IsLoading);
            ExportTransactionsCsvCommand = new RelayCommand(_ => _ = ExportTransactionsCsvAsync(), _ => Transactions.Count > 0 && !IsLoading);
            ExportSqlCommand = new RelayCommand(_ => _ = ExportSqlAsync(), _ => !string.IsNullOrEmpty(RecoveryScript) && !IsLoading);
            ExportHtmlCommand = new RelayCommand(_ => _ = ExportHtmlAsync(), _ => LogEntries.Count > 0 && Summary != null && !IsLoading);
            ExportExcelCommand = new RelayCommand(_ => _ = ExportExcelAsync(), _ => LogEntries.Count > 0 && !IsLoading);
            BrowseFileCommand = new RelayCommand(_ => BrowseForFile());
            ClearSourceFileCommand = new RelayCommand(_ => ClearSourceFile(), _ => HasSourceFile);
            SaveInvestigationCommand = new RelayCommand(_ => SaveInvestigation());
            LoadInvestigationCommand = new RelayCommand(_ => LoadInvestigation());
            SearchCommand = new RelayCommand(_ => ApplyFilters(), _ => !IsLoading);
            ViewDataChangesCommand = new RelayCommand(_ => _ = LoadEntryDetailAsync(SelectedLogEntry), _ => SelectedLogEntry != null && !IsLoading);
            IsolateTransactionCommand = new RelayCommand(_ => ToggleIsolation(), _ => SelectedTransaction != null);
            ClearIsolationCommand = new RelayCommand(_ => ClearIsolation());
            // Isolation undo is available only while at least one visible transaction is isolated,
            // since IsolatedCount counts the filtered Transactions list.
            GenerateIsolationUndoCommand = new RelayCommand(_ => _ = GenerateIsolationUndoAsync(), _ => IsolatedCount > 0 && !IsLoading);
            // Monitoring polls a single database, so it needs both a connection and a selected
            // database.
            ToggleMonitorCommand = new RelayCommand(_ => ToggleMonitoring(), _ => IsConnected && !string.IsNullOrEmpty(SelectedDatabase));
            ApplyMonitorFilterCommand = new RelayCommand(_ => ApplyMonitorFilters());
            ClearMonitorFilterCommand = new RelayCommand(_ => ClearMonitorFilters());
            CopyRowUndoCommand = new RelayCommand(_ => CopyToClipboard(RowUndoScript), _ => !string.IsNullOrEmpty(RowUndoScript));
            CopyRowRedoCommand = new RelayCommand(_ => CopyToClipboard(RowRedoScript), _ => !string.IsNullOrEmpty(RowRedoScript));
            OpenRowUndoCommand = new RelayCommand(_ => OpenScriptInEditor(RowUndoScript, "RowUndo"), _ => !string.IsNullOrEmpty(RowUndoScript));
            OpenRowRedoCommand = new RelayCommand(_ => OpenScriptInEditor(RowRedoScript, "RowRedo"), _ => !string.IsNullOrEmpty(RowRedoScript));
            // The entry comes from the command parameter, so a row button can open the popup for a
            // row other than the current selection.
            ShowDataChangesForEntryCommand = new RelayCommand(param => _ = LoadAndShowDataChangesAsync(param as LogEntry), _ => !IsLoading);
            // Uses the item passed from the list, or the current selection when the parameter is
            // not a SavedServer.
            RemoveServerCommand = new RelayCommand(p => RemoveServer(p as SavedServer ?? _selectedSavedServer));
            ConnectToServerCommand = new RelayCommand(_ => ConnectToSelectedServer(), _ => _selectedSavedServer != null);
            DisconnectCommand = new RelayCommand(_ => Disconnect(), _ => IsConnected);

            // Trial text appears only when the license service reports a trial and has a current
            // license. RefreshLicenseDisplay repeats this rule later.
            IsTrial = LicenseService.IsTrial;
            if (IsTrial && LicenseService.Current != null)
                TrialText = $"Trial — {LicenseService.Current.DaysRemaining} day(s) left";

            // Must run before StartupAutoConnectAsync, which picks its server from SavedServers.
            LoadSavedServers();
            // The handler marshals onto the UI dispatcher with Invoke before raising the theme
            // properties. When no Application is running it does nothing.
            ThemeService.ThemeChanged += (_, _) =>
                Application.Current?.Dispatcher.Invoke(NotifyThemeChanged);
            // StartupAutoConnectAsync awaits only an already completed task, so it runs to the end
            // synchronously. The startup connection is therefore made before the constructor
            // returns.
            _ = StartupAutoConnectAsync();
        }

        /// <summary>
        /// The three script texts are raised along with the theme flags, so bindings that display
        /// them re-evaluate under the new theme.
        /// </summary>
        private void NotifyThemeChanged()
        {
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(IsDarkTheme));
            OnPropertyChanged(nameof(ThemeToggleLabel));
            OnPropertyChanged(nameof(ThemeModeLabel));
            OnPropertyChanged(nameof(RowUndoScript));
            OnPropertyChanged(nameof(RowRedoScript));
            OnPropertyChanged(nameof(RecoveryScript));
        }

        // --- Connection management ---
        public void SetConnection(SavedServer server)
        {
            // Uses DisplayName as the server's identity and FriendlyName, when set, as its label.
            SetConnection(server.ConnectionString, server.DisplayName, server.FriendlyName);
        }

        /// <summary>
        /// Switching servers resets everything tied to the previous server before the new
        /// connection string is stored.
        /// </summary>
        public void SetConnection(string connectionString, string displayName, string friendlyName = null)
        {
            // Monitoring stops first, so no tick polls while the data and connection are being
            // swapped.
            if (IsMonitoring) StopMonitoring();
            ClearAll();
            // Clearing the database here runs LoadFilterDropdownsAsync, which returns at once for
            // an empty name.
            SelectedDatabase = "";

            ConnectionString = connectionString;
            // A non-blank friendly name, trimmed, becomes the label; otherwise the raw server name
            // is used.
            ServerDisplayName = string.IsNullOrWhiteSpace(friendlyName) ? displayName : friendlyName.Trim();
            IsConnected = true;
            OnPropertyChanged(nameof(ConnectButtonText));

            // Highlights the matching saved server by DisplayName without letting the
            // SelectedSavedServer setter start a second connect. The finally block lowers the flag
            // even if the setter throws.
            _suppressServerAutoConnect = true;
            try
            {
                var match = SavedServers.FirstOrDefault(s =>
                    s.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    SelectedSavedServer = match;
            }
            finally
            {
                _suppressServerAutoConnect = false;
            }

            // Recorded as the last server so ResolvePreferredServer can pick it on the next start.
            // This also happens for connections that are not saved.
            SaveLastServerName(displayName);
            // When the connection dialog queued a database, loading the list is left to
            // ApplyDatabaseFromConnectionAsync. That method calls LoadDatabasesAsync, which
            // consumes the queued name.
            if (string.IsNullOrWhiteSpace(_preferredDatabase))
                _ = LoadDatabasesAsync();
            _ = LoadLoginsAsync();
            Log($"Connected to {displayName}");
            StatusText = $"Connected to {ServerDisplayName}";
        }

        /// <summary>
        /// Adds or updates a saved server keyed by DisplayName (ignoring case), saves the list,
        /// selects the entry and connects.
        /// </summary>
        public void AddServer(string serverName, string connectionString, string authType, string friendlyName = null)
        {
            // Null becomes an empty string, so clearing the friendly name overwrites an older one.
            friendlyName = friendlyName?.Trim() ?? "";
            var existing = SavedServers.FirstOrDefault(s => s.DisplayName.Equals(serverName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // An existing entry keeps its AddedDate. Only new entries get the current time,
                // which ResolvePreferredServer uses as its last fallback.
                existing.ConnectionString = connectionString;
                existing.AuthType = authType;
                existing.FriendlyName = friendlyName;
            }
            else
            {
                SavedServers.Add(new SavedServer
                {
                    DisplayName = serverName,
                    FriendlyName = friendlyName,
                    ConnectionString = connectionString,
                    AuthType = authType,
                    AddedDate = DateTime.Now
                });
            }

            PersistServers();
            OnPropertyChanged(nameof(HasSavedServers));

            // The selection is made with auto-connect suppressed, because SetConnection is called
            // explicitly below with the values just entered.
            _suppressServerAutoConnect = true;
            try
            {
                SelectedSavedServer = SavedServers.FirstOrDefault(s =>
                    s.DisplayName.Equals(serverName, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _suppressServerAutoConnect = false;
            }

            SetConnection(connectionString, serverName, friendlyName);
        }

        /// <summary>Connect without saving — one-time use.</summary>
        public void ConnectWithoutSaving(string serverName, string connectionString, string friendlyName = null)
        {
            // Nothing is added to SavedServers. SetConnection still records the name as the last
            // server and highlights a saved entry with the same name if one exists.
            SetConnection(connectionString, serverName, friendlyName);
        }

        /// <summary>
        /// Applies the source chosen in the connection dialog without letting the
        /// SelectedSourceMode setter clear the file or change the status.
        /// </summary>
        public void ApplySourceFromConnection(string sourceMode, string sourceFilePath)
        {
            _syncingSourceMode = true;
            try
            {
                SelectedSourceMode = string.IsNullOrWhiteSpace(sourceMode) ? SourceOnline : sourceMode;
                // A blank mode means online. A file mode with no path keeps its label but reads
                // online; for example, the full-backup mode with an empty path gives SourceType
                // OnlineDatabase and an empty SourceFilePath.
                if (SelectedSourceMode == SourceOnline || string.IsNullOrWhiteSpace(sourceFilePath))
                {
                    SourceFilePath = "";
                    SourceType = LogSourceType.OnlineDatabase;
                }
                else
                {
                    SourceFilePath = sourceFilePath;
                    SourceType = SourceTypeFromPath(sourceFilePath);
                }
                OnPropertyChanged(nameof(HasSourceFile));
            }
            finally
            {
                _syncingSourceMode = false;
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the entry and saves the list. It disconnects only
        /// when the removed entry's connection string is the active one.
        /// </summary>
        private void RemoveServer(SavedServer server)
        {
            if (server == null) return;
            var result = MessageBox.Show(
                $"Remove server '{server.NavDisplayName}' from the list?",
                "Remove Server", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            bool wasConnected = IsConnected && ConnectionString == server.ConnectionString;
            SavedServers.Remove(server);
            PersistServers();
            OnPropertyChanged(nameof(HasSavedServers));

            if (wasConnected) Disconnect();
        }

        private void ConnectToSelectedServer()
        {
            // Reconnects even when already connected to this server, unlike the
            // SelectedSavedServer setter, which skips that case.
            if (_selectedSavedServer == null) return;
            SetConnection(_selectedSavedServer);
        }

        /// <summary>
        /// Reverses SetConnection: stops monitoring, clears the data, then drops the connection
        /// state and the database list.
        /// </summary>
        public void Disconnect()
        {
            if (IsMonitoring) StopMonitoring();
            ClearAll();
            ConnectionString = "";
            ServerDisplayName = "";
            IsConnected = false;
            OnPropertyChanged(nameof(ConnectButtonText));
            Databases.Clear();
            // Set after IsConnected is already false, so the LoadFilterDropdownsAsync started by
            // the setter returns without querying.
            SelectedDatabase = "";
            StatusText = "Disconnected — Select a server in the list to reconnect";
            Log("Disconnected.");
        }

        /// <summary>Connect on startup — last, preferred, or first saved server.</summary>
        private async Task StartupAutoConnectAsync()
        {
            // With no saved servers, the user is told to add one and nothing connects.
            if (SavedServers.Count == 0)
            {
                StatusText = "Ready — Add a server to get started";
                return;
            }

            // A command-line server that matches nothing yields null, and startup then stays
            // disconnected instead of trying the other rules.
            var preferred = ResolvePreferredServer();
            if (preferred == null)
                return;

            // The selection is made without auto-connect, and SetConnection then connects once.
            _suppressServerAutoConnect = true;
            try
            {
                SelectedSavedServer = preferred;
            }
            finally
            {
                _suppressServerAutoConnect = false;
            }

            SetConnection(preferred);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Tries the command-line server argument first, then the last server from user settings,
        /// then the most recently added saved server.
        /// </summary>
        private SavedServer ResolvePreferredServer()
        {
            // The first saved server in list order whose name equals or contains the argument
            // (ignoring case) wins. For example, the argument "prod" picks a server named
            // "SRV-PROD-01" if it comes before an exact "prod" entry.
            if (!string.IsNullOrWhiteSpace(App.ArgServer))
            {
                return SavedServers.FirstOrDefault(s =>
                    s.DisplayName.Equals(App.ArgServer, StringComparison.OrdinalIgnoreCase) ||
                    s.DisplayName.Contains(App.ArgServer, StringComparison.OrdinalIgnoreCase));
            }

            var last = LoadLastServerName();
            if (!string.IsNullOrWhiteSpace(last))
            {
                var match = SavedServers.FirstOrDefault(s =>
                    s.DisplayName.Equals(last, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            // Falls back to the newest AddedDate. OrderByDescending is stable, so among equal
            // dates the first in list order is returned.
            return SavedServers.OrderByDescending(s => s.AddedDate).FirstOrDefault();
        }

        /// <summary>
        /// A missing file leaves the list empty. Read and parse errors are swallowed, so a damaged
        /// servers.json also starts with an empty list.
        /// </summary>
        private void LoadSavedServers()
        {
            try
            {
                if (!File.Exists(ServersFilePath)) return;
                var json = File.ReadAllText(ServersFilePath);
                var servers = JsonSerializer.Deserialize<List<SavedServer>>(json);
                if (servers != null)
                    foreach (var s in servers) SavedServers.Add(s);
            }
            catch { }
        }

        /// <summary>
        /// Both a blank value and any error from the settings service become null, which means no
        /// last server.
        /// </summary>
        private static string LoadLastServerName()
        {
            try
            {
                var settings = UserSettingsService.Load();
                return string.IsNullOrWhiteSpace(settings.LastServer) ? null : settings.LastServer;
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads the full settings object, changes only LastServer and writes it back, so other
        /// settings are kept. Errors are ignored.
        /// </summary>
        private static void SaveLastServerName(string serverName)
        {
            try
            {
                var settings = UserSettingsService.Load();
                settings.LastServer = serverName;
                UserSettingsService.Save(settings);
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole list as indented JSON, creating the folder if needed. Unlike loading, a
        /// failure here is reported in a message box.
        /// </summary>
        private void PersistServers()
        {
            try
            {
                var dir = Path.GetDirectoryName(ServersFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(SavedServers.ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ServersFilePath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"The server list could not be saved: {ex.Message}",
                    "Saved Servers", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // --- Database loading ---
        private int _dbLoadGeneration;
        /// <summary>
        /// One-shot database name from the connection dialog. LoadDatabasesAsync reads and clears
        /// it, so it applies to a single load.
        /// </summary>
        private string _preferredDatabase;

        /// <summary>Database from the connection dialog, applied after connect.</summary>
        public void QueuePreferredDatabase(string database)
        {
            // Only stores the name. SetConnection sees it and skips its own list load, and the
            // next LoadDatabasesAsync selects it.
            _preferredDatabase = database;
        }

        /// <summary>
        /// Selecting the database before the list arrives lets the title and status show it at
        /// once. LoadDatabasesAsync then keeps it selected, adding it to the list if the server did
        /// not return it.
        /// </summary>
        public async Task ApplyDatabaseFromConnectionAsync(string database)
        {
            if (!string.IsNullOrWhiteSpace(database))
            {
                _preferredDatabase = database;
                SelectedDatabase = database;
                StatusText = $"Connected to {ServerDisplayName} / {database}";
            }

            await LoadDatabasesAsync();
        }

        /// <summary>
        /// Each call takes a generation number, and after the await only the newest call may
        /// replace the list, write the status or clear IsLoading. For example, calls 1 and 2 start
        /// and call 2 finishes first and updates the list; call 1 then sees 1 ≠ 2 and returns, and
        /// its finally block leaves IsLoading alone.
        /// </summary>
        private async Task LoadDatabasesAsync()
        {
            int gen = Interlocked.Increment(ref _dbLoadGeneration);
            try
            {
                IsLoading = true;
                StatusText = "Loading databases...";
                var svc = new TransactionLogService(ConnectionString);
                var dbs = await svc.GetDatabasesAsync();

                if (gen != _dbLoadGeneration) return;

                Databases.Clear();
                foreach (var db in dbs) Databases.Add(db);

                // Read and then cleared before use, so a later refresh does not reselect a name
                // the user has since changed.
                string preferred = _preferredDatabase;
                _preferredDatabase = null;

                if (!string.IsNullOrWhiteSpace(preferred))
                {
                    var match = Databases.FirstOrDefault(d =>
                        d.Equals(preferred, StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                    {
                        // A preferred name missing from the server's list is inserted at the top
                        // so it can still be selected.
                        Databases.Insert(0, preferred);
                        match = preferred;
                    }

                    SelectedDatabase = match;
                    StatusText = $"Connected to {ServerDisplayName} / {match}";
                }
                else if (!string.IsNullOrWhiteSpace(SelectedDatabase) &&
                    Databases.Any(d => d.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase)))
                {
                    // Reassigned from the list so the selection takes the list's casing. This also
                    // runs the SelectedDatabase setter, and with it the table dropdown load,
                    // again.
                    SelectedDatabase = Databases.First(d =>
                        d.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase));
                    StatusText = $"Connected to {ServerDisplayName} / {SelectedDatabase}";
                }
                else
                {
                    // With no preferred or still-valid selection, only the count is shown and
                    // nothing is selected.
                    StatusText = $"{dbs.Count} database(s) found.";
                }

                Log($"Found {dbs.Count} databases.");
            }
            catch (Exception ex)
            {
                // A stale call's error is dropped so it cannot overwrite the newer call's status.
                if (gen != _dbLoadGeneration) return;
                StatusText = "Error: " + ex.Message;
                Log("Error loading databases: " + ex.Message);
            }
            finally
            {
                if (gen == _dbLoadGeneration) IsLoading = false;
            }
        }

        /// <summary>
        /// Fills the table filter dropdown for the selected database and resets the table filter.
        /// Any error also just resets the filter.
        /// </summary>
        private async Task LoadFilterDropdownsAsync()
        {
            if (!IsConnected || string.IsNullOrEmpty(SelectedDatabase)) return;
            try
            {
                var svc = new TransactionLogService(ConnectionString);
                var tables = await svc.GetTablesForFilterAsync(SelectedDatabase);
                FilterTables.Clear();
                foreach (var t in tables) FilterTables.Add(t);
                FilterTable = "";
            }
            catch { FilterTable = ""; }
        }

        /// <summary>
        /// Logins are loaded per server rather than per database, once per connection. Resetting
        /// FilterLogin refilters only if it held text.
        /// </summary>
        private async Task LoadLoginsAsync()
        {
            if (!IsConnected) return;
            try
            {
                var svc = new TransactionLogService(ConnectionString);
                var logins = await svc.GetLoginsForFilterAsync();
                AvailableLogins.Clear();
                foreach (var l in logins) AvailableLogins.Add(l);
                FilterLogin = "";
            }
            catch { FilterLogin = ""; }
        }

        /// <summary>
        /// Public entry point so code outside the view model can start the same read as
        /// ReadLogCommand.
        /// </summary>
        public Task ReadLogFromUiAsync() => ReadLogAsync();

        /// <summary>
        /// Reads the whole log for the current source, builds transactions and the summary, fills
        /// every derived view and starts SQL preview enrichment in the background.
        /// </summary>
        private async Task ReadLogAsync()
        {
            // Online reads need a selected database; file reads need a path.
            if (SourceType == LogSourceType.OnlineDatabase && string.IsNullOrEmpty(SelectedDatabase))
            {
                StatusText = "Please select a database first.";
                return;
            }
            if (SourceType != LogSourceType.OnlineDatabase && string.IsNullOrEmpty(SourceFilePath))
            {
                StatusText = "Please select a log file.";
                return;
            }

            // Cancels the token of any read still running so it can stop. A read that ends in
            // OperationCanceledException reports "Read cancelled.".
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                IsLoading = true;
                LoadingMessage = "Reading log data…";
                // All old data is cleared before the read, so the grids stay empty while loading.
                ClearAll();

                var svc = new TransactionLogService(ConnectionString);
                // Progress<T> captures the synchronization context when it is constructed, so
                // these updates run on the UI thread even when the service reports from elsewhere.
                var progress = new Progress<string>(msg =>
                {
                    StatusText = msg;
                    LoadingMessage = msg;
                    Log(msg);
                });

                // The filter is passed to the service and, separately, applied again afterwards by
                // ApplyFilters.
                var filter = BuildCurrentFilter();

                List<LogEntry> entries;
                if (SourceType == LogSourceType.OnlineDatabase)
                {
                    // Always scan the full transaction log — SQL time filtering can
                    // drop earlier transactions or mis-align SQL Server local time.
                    StatusText = "Scanning transaction log (time filters applied after read)…";
                    LoadingMessage = "Scanning full transaction log…";
                    entries = await svc.ReadOnlineLogAsync(SelectedDatabase, filter, progress, ct);
                }
                else
                    entries = await svc.ReadOfflineLogAsync(SourceFilePath, filter, progress, ct, SelectedDatabase);

                // Runs on the list before StripNoise removes rows, so the metadata is computed
                // with every row the service returned.
                TransactionLogService.EnrichTransactionMetadata(entries);
                entries = TransactionLogService.StripNoise(entries);
                // Transactions and the summary are built while the list is still in the order the
                // service returned, before it is reversed.
                var transactions = TransactionLogService.BuildTransactions(entries);
                var summary = TransactionLogService.BuildSummary(entries, transactions);

                // Reversed in place so the grids show newest first. _allLogEntries shares this
                // reversed list.
                entries.Reverse();
                _allLogEntries = entries;
                // For offline reads, any text filter that would hide every entry from the file is
                // cleared first; then ApplyFilters builds all the visible collections.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _allTransactions = transactions;
                    if (SourceType != LogSourceType.OnlineDatabase)
                        FitOfflineFiltersToEntries(entries);
                    ApplyFilters();
                });
                // Replaces the summary ApplyFilters just computed with the one built from the read
                // itself.
                ApplySummary(summary);

                // Builds the point-in-time table list: distinct schema.table names ignoring case,
                // sorted, without dropped-table placeholders.
                AffectedTables.Clear();
                foreach (var t in entries
                    .Select(e => QualifyTableName(e.SchemaName, e.TableName))
                    .Where(q => !string.IsNullOrEmpty(q) && !LogEntry.IsDroppedTablePlaceholder(q))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(t => t))
                    AffectedTables.Add(t);
                // A placeholder left over from an earlier read is cleared so point-in-time
                // generation cannot target it.
                if (LogEntry.IsDroppedTablePlaceholder(PointInTimeTable))
                    PointInTimeTable = "";
                RebuildLogObjects(entries);

                // Not awaited. It uses the same token, so the next read cancels it.
                _ = EnrichSqlTextsAsync(entries, SelectedDatabase, ct);

                RowHistories.Clear();
                SelectedHistory = null;

                // When filters hid nothing, the status gives only the totals; otherwise it adds
                // the visible count.
                StatusText = LogEntries.Count == entries.Count
                    ? $"Read {entries.Count:N0} log entries, {transactions.Count:N0} transactions."
                    : $"Read {entries.Count:N0} log entries, {transactions.Count:N0} transactions. " +
                      $"Showing {LogEntries.Count:N0} after filters.";
                Log($"Log loaded: {entries.Count:N0} entries, {transactions.Count:N0} transactions. Showing {LogEntries.Count:N0}.");
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, as happens when another read starts.
                StatusText = "Read cancelled.";
                Log("Operation cancelled by user.");
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
                Log("Error: " + ex.Message);
                MessageBox.Show(
                    "Failed to read transaction log:\n\n" + ex.Message,
                    "PridaNix — Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so the loading overlay always
                // closes.
                IsLoading = false;
            }
        }

        // --- Client-side filtering (fast, no re-query) ---
        private void ApplyFilters()
        {
            // Each pass starts again from the master list, so filters can be loosened without
            // re-reading. Rows flagged IsNoiseDml are removed in addition to what StripNoise
            // removes.
            var cleaned = TransactionLogService.StripNoise(_allLogEntries);
            var filtered = cleaned.Where(e => !e.IsNoiseDml);

            // Operation names are matched exactly, and updates cover both the row and the column
            // modification records.
            if (!ShowInserts)
                filtered = filtered.Where(e => e.Operation != "LOP_INSERT_ROWS");
            if (!ShowUpdates)
                filtered = filtered.Where(e => e.Operation != "LOP_MODIFY_ROW" && e.Operation != "LOP_MODIFY_COLUMNS");
            if (!ShowDeletes)
                filtered = filtered.Where(e => e.Operation != "LOP_DELETE_ROWS");
            if (!ShowDdl)
                filtered = filtered.Where(e => !e.IsSchemaChange);
            // These checks run before the table filter, which can only keep rows that survived
            // them. Under a table filter, transaction boundary rows therefore appear only when
            // ShowTransactions is on.
            if (!ShowTransactions)
                filtered = filtered.Where(e => !e.IsTransaction);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                string search = SearchText.Trim();
                filtered = filtered.Where(e => EntryMatchesSearch(e, search));
            }

            // Table filters collect matching transaction IDs from _allLogEntries
            // (not the already-narrowed list) so the transaction boundary rows of
            // matching transactions are kept as well.
            var objectFilters = GetSelectedObjectFilters();
            // A subset chosen in the table tree takes priority, and the dropdown FilterTable is
            // then ignored. Example with dbo.Orders selected: transaction T1 inserts into
            // dbo.Orders, so T1's id is collected. T1's BEGIN row and any T1 row with no table
            // name stay, while a T1 update to dbo.Customers is dropped because it names another
            // table.
            if (objectFilters.Count > 0)
            {
                var tableTxnIds = new HashSet<string>(
                    _allLogEntries
                        .Where(e => objectFilters.Any(f => EntryMatchesTableFilter(e, f))
                            && !string.IsNullOrEmpty(e.TransactionId))
                        .Select(e => e.TransactionId),
                    StringComparer.OrdinalIgnoreCase);
                // A row passes when it matches a selected object itself, or when it belongs to a
                // matching transaction and is either a boundary row or has no table name.
                filtered = filtered.Where(e =>
                    objectFilters.Any(f => EntryMatchesTableFilter(e, f))
                    || (!string.IsNullOrEmpty(e.TransactionId)
                        && tableTxnIds.Contains(e.TransactionId)
                        && (e.IsTransaction || string.IsNullOrEmpty(e.TableName))));
            }
            else if (!string.IsNullOrWhiteSpace(FilterTable))
            {
                // Same rule as the tree branch, using the single dropdown table.
                var tableTxnIds = new HashSet<string>(
                    _allLogEntries
                        .Where(e => EntryMatchesTableFilter(e, FilterTable)
                            && !string.IsNullOrEmpty(e.TransactionId))
                        .Select(e => e.TransactionId),
                    StringComparer.OrdinalIgnoreCase);
                filtered = filtered.Where(e =>
                    EntryMatchesTableFilter(e, FilterTable)
                    || (!string.IsNullOrEmpty(e.TransactionId)
                        && tableTxnIds.Contains(e.TransactionId)
                        && (e.IsTransaction || string.IsNullOrEmpty(e.TableName))));
            }

            if (!string.IsNullOrWhiteSpace(FilterLogin))
                filtered = filtered.Where(e => e.LoginName.Contains(FilterLogin, StringComparison.OrdinalIgnoreCase));

            // Materialized once, then copied into the bound collection.
            var result = filtered.ToList();
            LogEntries.Clear();
            foreach (var entry in result) LogEntries.Add(entry);
            OnPropertyChanged(nameof(HasLogEntries));
            OnPropertyChanged(nameof(HasTransactions));
            OnPropertyChanged(nameof(EmptyLogEntriesMessage));

            // The schema tab applies its own rules and ignores the operation checkboxes.
            RebuildSchemaChanges(cleaned);

            // Isolation flags are collected by transaction id from both lists before the rebuild
            // and copied onto the rebuilt transactions, so an isolation mark survives refiltering.
            var isolatedIds = _allTransactions.Concat(Transactions).Where(t => t.IsIsolated)
                .Select(t => t.TransactionId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rebuilt in LSN order, because the master list is newest-first after a read.
            _allTransactions = TransactionLogService.BuildTransactions(
                cleaned.OrderBy(e => e.CurrentLsn).ToList());
            foreach (var t in _allTransactions) t.IsIsolated = isolatedIds.Contains(t.TransactionId);
            // The summary counts all non-noise entries, not only the visible rows.
            ApplySummary(TransactionLogService.BuildSummary(cleaned, _allTransactions));

            var txnsFiltered = _allTransactions.AsEnumerable();
            var txnObjectFilters = GetSelectedObjectFilters();
            // A transaction is kept when one of its affected table names or one of its entries
            // matches a selected object.
            if (txnObjectFilters.Count > 0)
            {
                txnsFiltered = txnsFiltered.Where(t =>
                    t.AffectedTables.Any(at => txnObjectFilters.Any(f => TableFilterMatchesName(at, f)))
                    || t.Entries.Any(e => txnObjectFilters.Any(f => EntryMatchesTableFilter(e, f))));
            }
            else if (!string.IsNullOrWhiteSpace(FilterTable))
            {
                txnsFiltered = txnsFiltered.Where(t =>
                    t.AffectedTables.Any(at => TableFilterMatchesName(at, FilterTable))
                    || t.Entries.Any(e => EntryMatchesTableFilter(e, FilterTable)));
            }
            if (!string.IsNullOrWhiteSpace(FilterLogin))
                txnsFiltered = txnsFiltered.Where(t => t.LoginName.Contains(FilterLogin.Trim(), StringComparison.OrdinalIgnoreCase));

            Transactions.Clear();
            foreach (var txn in txnsFiltered) Transactions.Add(txn);
            // Counts only isolated transactions that are still visible, which is also the set
            // GenerateIsolationUndoAsync uses.
            IsolatedCount = Transactions.Count(t => t.IsIsolated);

            // Example: "Showing 120 of 4,500 entries · 3 schema/truncate.", with the schema part
            // left out when there are none.
            StatusText = $"Showing {result.Count:N0} of {_allLogEntries.Count:N0} entries" +
                (SchemaChanges.Count > 0 ? $" · {SchemaChanges.Count:N0} schema/truncate" : "") + ".";
        }

        /// <summary>
        /// Fills the schema tab from the noise-stripped list. It keeps only IsSchemaChange entries
        /// and ignores the checkboxes, but applies the search, table and login filters.
        /// </summary>
        private void RebuildSchemaChanges(IEnumerable<LogEntry> cleaned)
        {
            IEnumerable<LogEntry> filtered = cleaned.Where(e => e.IsSchemaChange);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                string search = SearchText.Trim();
                // Search also looks at the object and operation display text, so a DDL row with an
                // empty table name can still be found by the object it names.
                filtered = filtered.Where(e =>
                    EntryMatchesSearch(e, search)
                    || e.SchemaObjectDisplay.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || e.OperationDisplay.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            var objectFilters = GetSelectedObjectFilters();
            // A selected object matches either the entry's table or any object display text that
            // contains the name. For example, a selected dbo.Orders also matches a DDL row whose
            // display text names dbo.Orders.
            if (objectFilters.Count > 0)
            {
                filtered = filtered.Where(e =>
                    objectFilters.Any(f =>
                        EntryMatchesTableFilter(e, f)
                        || e.SchemaObjectDisplay.Contains(f, StringComparison.OrdinalIgnoreCase)));
            }
            else if (!string.IsNullOrWhiteSpace(FilterTable))
            {
                filtered = filtered.Where(e =>
                    EntryMatchesTableFilter(e, FilterTable)
                    || e.SchemaObjectDisplay.Contains(FilterTable.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(FilterLogin))
                filtered = filtered.Where(e => e.LoginName.Contains(FilterLogin, StringComparison.OrdinalIgnoreCase));

            var result = filtered.ToList();
            SchemaChanges.Clear();
            foreach (var entry in result)
                SchemaChanges.Add(entry);

            // The selection is cleared when its row no longer passes, so the detail pane does not
            // show a hidden entry.
            if (SelectedSchemaChange != null && !result.Contains(SelectedSchemaChange))
                SelectedSchemaChange = null;

            OnPropertyChanged(nameof(HasSchemaChanges));
            OnPropertyChanged(nameof(SchemaChangesCountDisplay));
            OnPropertyChanged(nameof(EmptySchemaChangesMessage));
        }

        /// <summary>
        /// Restores the default view: empty text filters, DML shown, DDL and boundary rows hidden,
        /// and ALL selected in the tree.
        /// </summary>
        private void ClearFilters()
        {
            FilterTable = "";
            FilterLogin = "";
            SearchText = "";
            ShowInserts = true; ShowUpdates = true; ShowDeletes = true;
            ShowDdl = false; ShowTransactions = false;
            // SelectAllLogObjects does not refilter, so the final ApplyFilters is what applies the
            // tree reset.
            SelectAllLogObjects();
            ApplyFilters();
            StatusText = $"Showing all {_allLogEntries.Count:N0} entries.";
        }

        /// <summary>
        /// Clears any Search/Table/Login filter that would hide every non-noise
        /// entry read from a file.
        /// </summary>
        private void FitOfflineFiltersToEntries(List<LogEntry> entries)
        {
            // Filters are tested only against non-noise rows. When a file yields nothing
            // meaningful, no filter is touched.
            var meaningful = TransactionLogService.StripNoise(entries);
            if (meaningful.Count == 0) return;

            var cleared = new List<string>();

            // Each filter is tested on its own. For example, search "orders" with no matching row
            // in the file is cleared and listed in the status, while a table filter that does
            // match is kept.
            if (!string.IsNullOrWhiteSpace(SearchText) &&
                !meaningful.Any(e => EntryMatchesSearch(e, SearchText.Trim())))
            {
                cleared.Add($"search \"{SearchText.Trim()}\"");
                SearchText = "";
            }

            if (!string.IsNullOrWhiteSpace(FilterTable) &&
                !meaningful.Any(e => EntryMatchesTableFilter(e, FilterTable)))
            {
                cleared.Add($"table {FilterTable.Trim()}");
                FilterTable = "";
            }

            if (!string.IsNullOrWhiteSpace(FilterLogin) &&
                !meaningful.Any(e => e.LoginName.Contains(FilterLogin.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                cleared.Add($"login {FilterLogin.Trim()}");
                FilterLogin = "";
            }

            // The status is replaced only when something was cleared.
            if (cleared.Count == 0) return;

            string msg = "Filters hid all file entries (" + string.Join(", ", cleared)
                + "); cleared so the backup rows can show.";
            StatusText = msg;
            Log(msg);
        }

        /// <summary>
        /// Case-insensitive substring test over table, login, transaction id, operation,
        /// description, LSN and allocation unit name, plus SQL preview text and schema when they
        /// are present. SqlText is filled in later by enrichment, so the same search can match more
        /// rows once previews are built.
        /// </summary>
        private static bool EntryMatchesSearch(LogEntry e, string search)
        {
            return e.TableName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.LoginName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.TransactionId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Operation.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.CurrentLsn.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.AllocUnitName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(e.SqlText) &&
                    e.SqlText.Contains(search, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(e.SchemaName) &&
                    e.SchemaName.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compared against the shared constant, ignoring case.
        /// </summary>
        private static bool IsAllAvailableDuration(string duration) =>
            string.Equals(duration, DurationAllAvailable, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Turns a duration label into a local time window ending now. For example, "Last 3 Hours"
        /// at 14:00 gives 11:00 to 14:00. "All available" gives the full DateTime range, and an
        /// unknown label gives the last hour.
        /// </summary>
        private static (DateTime start, DateTime end) ResolveDuration(string duration)
        {
            if (IsAllAvailableDuration(duration))
                return (DateTime.MinValue, DateTime.MaxValue);

            var now = DateTime.Now;
            DateTime start = duration switch
            {
                "Last 1 Hour"  => now.AddHours(-1),
                "Last 2 Hours" => now.AddHours(-2),
                "Last 3 Hours" => now.AddHours(-3),
                "Last 4 Hours" => now.AddHours(-4),
                "Last 5 Hours" => now.AddHours(-5),
                "Last 6 Hours" => now.AddHours(-6),
                _              => now.AddHours(-1),
            };
            return (start, now);
        }

        /// <summary>
        /// Joins the date part of one value with a time parsed from text using the invariant
        /// culture. For example, a date plus "2:30 PM" gives that date at 14:30. Blank or
        /// unparseable text gives midnight of that date.
        /// </summary>
        private static DateTime CombineDateTime(DateTime date, string timeStr)
        {
            if (!string.IsNullOrWhiteSpace(timeStr) &&
                DateTime.TryParse(timeStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                return date.Date.Add(t.TimeOfDay);
            return date.Date;
        }

        /// <summary>
        /// Copies the transaction's entries into the bound detail list.
        /// </summary>
        private void LoadTransactionDetails(TransactionInfo txn)
        {
            SelectedTransactionEntries.Clear();
            foreach (var entry in txn.Entries)
                SelectedTransactionEntries.Add(entry);
        }

        /// <summary>Shows the script and opens the matching panel on the UI thread.</summary>
        private void ApplyRecoveryScript(string sql, int innerTab)
        {
            // innerTab 0 shows the point-in-time panel. Any other value shows the transaction
            // recovery panel and switches to tab index 2.
            void dispatcherAction()
            {
                RecoveryScript = sql;
                if (innerTab == 0)
                {
                    IsTxnRecoveryPanelOpen = false;
                    IsPitPanelOpen = true;
                }
                else
                {
                    IsPitPanelOpen = false;
                    IsTxnRecoveryPanelOpen = true;
                    // Compared against the field so the tab change is raised only when needed.
                    if (_selectedTabIndex != 2)
                        SelectedTabIndex = 2;
                }

                // Re-queries CanExecute so the copy, open and export buttons enable once a script
                // exists.
                CommandManager.InvalidateRequerySuggested();
            }

            // Runs inline when already on the UI thread or when there is no Application; otherwise
            // it waits on the UI dispatcher.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(dispatcherAction);
            else
                dispatcherAction();
        }

        /// <summary>
        /// Opens the point-in-time panel and closes the transaction panel. Table and time are
        /// seeded from the selected entry, or from the selected transaction when no entry is
        /// selected.
        /// </summary>
        private void OpenPitPanel()
        {
            IsTxnRecoveryPanelOpen = false;
            if (SelectedLogEntry != null)
                ApplyPitDefaultsFromLogEntry(SelectedLogEntry);
            else if (SelectedTransaction != null)
                ApplyPitDefaultsFromTransaction(SelectedTransaction);
            IsPitPanelOpen = true;
        }

        private void ApplyPitDefaultsFromLogEntry(LogEntry entry)
        {
            SetPitTable(QualifyTableName(entry.SchemaName, entry.TableName));
            // A begin time equal to DateTime.MinValue means unknown and leaves the target time
            // unchanged.
            if (entry.TransactionBeginTime != DateTime.MinValue)
                PointInTimeTarget = entry.TransactionBeginTime;
        }

        /// <summary>
        /// Table: the first affected table that is not a dropped placeholder, otherwise the first
        /// recoverable DML entry with a real table name. Time: the begin time, else the end time,
        /// else unchanged.
        /// </summary>
        private void ApplyPitDefaultsFromTransaction(TransactionInfo txn)
        {
            string table = txn.AffectedTables?.FirstOrDefault(t =>
                !LogEntry.IsDroppedTablePlaceholder(t));
            if (string.IsNullOrEmpty(table))
            {
                var dml = txn.Entries.FirstOrDefault(e =>
                    e.IsRecoverableDml && !string.IsNullOrWhiteSpace(e.TableName) && !e.IsDroppedTable);
                if (dml != null)
                    table = QualifyTableName(dml.SchemaName, dml.TableName);
            }
            SetPitTable(table);

            var when = txn.BeginTime != DateTime.MinValue ? txn.BeginTime
                : (txn.EndTime != null && txn.EndTime != DateTime.MinValue) ? txn.EndTime.Value
                : DateTime.MinValue;
            if (when != DateTime.MinValue)
                PointInTimeTarget = when;
        }

        /// <summary>
        /// Blank or placeholder names are ignored. A name not yet listed is added to AffectedTables
        /// so the picker can show it; an existing entry is reused with its list casing.
        /// </summary>
        private void SetPitTable(string table)
        {
            if (string.IsNullOrWhiteSpace(table) || LogEntry.IsDroppedTablePlaceholder(table))
                return;

            var existing = AffectedTables.FirstOrDefault(t =>
                t.Equals(table, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                AffectedTables.Add(table);
                existing = table;
            }

            PointInTimeTable = existing;
        }

        private void OpenTxnRecoveryPanel()
        {
            IsPitPanelOpen = false;
            IsTxnRecoveryPanelOpen = true;
            // Opening the transaction panel generates the undo script at once when a transaction
            // is selected and nothing else is loading.
            if (SelectedTransaction != null && !IsLoading)
                _ = GenerateUndoAsync();
        }

        /// <summary>
        /// Asks RecoveryService for an undo script for the selected transaction and shows it in the
        /// transaction panel. Errors reach only the status bar and the log.
        /// </summary>
        private async Task GenerateUndoAsync()
        {
            if (SelectedTransaction == null) return;
            try
            {
                IsLoading = true;
                LoadingMessage = "Generating undo script…";
                StatusText = "Generating undo script...";
                var svc = new RecoveryService(ConnectionString);
                var script = await svc.GenerateUndoScriptAsync(SelectedDatabase, SelectedTransaction);
                ApplyRecoveryScript(script.SqlScript, innerTab: 1);
                StatusText = $"Undo script generated: {script.AffectedRows} operations.";
                Log("Undo script: " + script.Description);
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
                Log("Error generating undo script: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Same flow as GenerateUndoAsync, producing a redo script instead.
        /// </summary>
        private async Task GenerateRedoAsync()
        {
            if (SelectedTransaction == null) return;
            try
            {
                IsLoading = true;
                LoadingMessage = "Generating redo script…";
                StatusText = "Generating redo script...";
                var svc = new RecoveryService(ConnectionString);
                var script = await svc.GenerateRedoScriptAsync(SelectedDatabase, SelectedTransaction);
                ApplyRecoveryScript(script.SqlScript, innerTab: 1);
                StatusText = $"Redo script generated: {script.AffectedRows} operations.";
                Log("Redo script: " + script.Description);
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
                Log("Error generating redo script: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Builds a point-in-time script for one table and target time and shows it in the
        /// point-in-time panel.
        /// </summary>
        private async Task GeneratePointInTimeAsync()
        {
            if (string.IsNullOrEmpty(PointInTimeTable)) return;
            try
            {
                IsLoading = true;
                LoadingMessage = "Generating point-in-time recovery script…";
                StatusText = $"Generating point-in-time recovery script for [{PointInTimeTable}]...";
                var svc = new RecoveryService(ConnectionString);
                // Passes the full transaction list regardless of current filters. The filtered
                // list is used only when the full list is empty.
                var txns = _allTransactions.Count > 0 ? _allTransactions : Transactions.ToList();
                var script = await svc.GeneratePointInTimeScriptAsync(
                    SelectedDatabase, PointInTimeTable, PointInTimeTarget, txns);
                ApplyRecoveryScript(script.SqlScript, innerTab: 0);
                StatusText = $"Point-in-time script generated: {script.AffectedRows} operations.";
                Log("PIT script: " + script.Description);
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
                Log("Error generating PIT script: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The dialog comes first, so cancelling it sets no loading state. The export covers the
        /// filtered grid rows, copied to a list at call time.
        /// </summary>
        private async Task ExportCsvAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Export Log Entries to CSV",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"LogEntries_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                IsLoading = true;
                var progress = new Progress<string>(msg => StatusText = msg);
                await ExportService.ExportToCsvAsync(sfd.FileName, LogEntries.ToList(), progress);
                Log($"Exported {LogEntries.Count:N0} entries to CSV.");
            }
            catch (Exception ex) { StatusText = "Export error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Exports the filtered Transactions list, copied at call time.
        /// </summary>
        private async Task ExportTransactionsCsvAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Export Transactions to CSV",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"Transactions_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                IsLoading = true;
                var progress = new Progress<string>(msg => StatusText = msg);
                await ExportService.ExportTransactionsToCsvAsync(sfd.FileName, Transactions.ToList(), progress);
                Log($"Exported {Transactions.Count:N0} transactions to CSV.");
            }
            catch (Exception ex) { StatusText = "Export error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        private async Task ExportSqlAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Export Recovery Script",
                Filter = "SQL Files (*.sql)|*.sql",
                FileName = $"Recovery_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.sql"
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                IsLoading = true;
                // Wraps the current script text in a new RecoveryScript with only SqlScript set.
                var script = new RecoveryScript { SqlScript = RecoveryScript };
                var progress = new Progress<string>(msg => StatusText = msg);
                await ExportService.ExportToSqlAsync(sfd.FileName, script, progress);
                Log("Recovery script exported to SQL file.");
            }
            catch (Exception ex) { StatusText = "Export error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Exports the displayed rows together with the current summary as an HTML report.
        /// </summary>
        private async Task ExportHtmlAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Export HTML Report",
                Filter = "HTML Files (*.html)|*.html",
                FileName = $"LogReport_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.html"
            };
            if (sfd.ShowDialog() != true) return;

            // Confirmation is asked only above 5,000 displayed rows. Declining exits before
            // IsLoading is set.
            const int maxHtmlRows = 5000;
            if (LogEntries.Count > maxHtmlRows)
            {
                var proceed = MessageBox.Show(
                    $"The HTML report will include the first 5,000 of {LogEntries.Count:N0} displayed entries.\n\nContinue?",
                    "PridaNix — Truncated Export", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (proceed != MessageBoxResult.Yes) return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Exporting HTML report…";
                var progress = new Progress<string>(msg => StatusText = msg);
                await ExportService.ExportToHtmlAsync(sfd.FileName, LogEntries.ToList(), Summary, progress);
                Log("HTML report generated.");
            }
            catch (Exception ex) { StatusText = "Export error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Writes a workbook with the .xls extension through the XML export.
        /// </summary>
        private async Task ExportExcelAsync()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Export Excel",
                Filter = "Excel Workbook (*.xls)|*.xls",
                FileName = $"LogEntries_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.xls"
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                IsLoading = true;
                LoadingMessage = "Exporting Excel…";
                var progress = new Progress<string>(msg => StatusText = msg);
                await ExportService.ExportToExcelXmlAsync(sfd.FileName, LogEntries.ToList(), progress);
                Log("Excel workbook exported.");
            }
            catch (Exception ex) { StatusText = "Export error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Opens the current recovery script using the file prefix "Recovery".
        /// </summary>
        private void OpenRecoveryScript() => OpenScriptInEditor(RecoveryScript, "Recovery");

        /// <summary>
        /// Writes the script to a timestamped .sql file in the temp folder and opens it with the
        /// shell's default handler.
        /// </summary>
        private void OpenScriptInEditor(string sql, string prefix)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;

            // The name has one-second resolution, so two opens with the same prefix in the same
            // second share one file and the second write replaces the first.
            string tempPath = Path.Combine(Path.GetTempPath(),
                $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.sql");
            try
            {
                File.WriteAllText(tempPath, sql);
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                StatusText = $"Opened {Path.GetFileName(tempPath)} in the default editor.";
                Log($"Opened script in editor: {tempPath}");
            }
            catch (Exception ex)
            {
                // No .sql association — fall back to Notepad.
                try
                {
                    // Rewrites the file if the first write was what failed, then asks Notepad to
                    // open it, with the path quoted to allow spaces.
                    if (!File.Exists(tempPath))
                        File.WriteAllText(tempPath, sql);
                    Process.Start(new ProcessStartInfo("notepad.exe", $"\"{tempPath}\"")
                    {
                        UseShellExecute = true
                    });
                    StatusText = "Opened script in Notepad (no .sql editor associated).";
                }
                catch
                {
                    // Reports the first error, not the one from starting Notepad.
                    StatusText = "Could not open editor: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Saves the investigation settings (server label, database, source and filters) to JSON.
        /// No log entries are written, and ExcludeSystemTransactions is always true.
        /// </summary>
        private void SaveInvestigation()
        {
            var sfd = new SaveFileDialog
            {
                Title = "Save Investigation",
                Filter = "LorneVan Investigation (*.json)|*.json",
                FileName = $"Investigation_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.json"
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                var session = new InvestigationSession
                {
                    SavedAt = DateTime.Now,
                    Server = ServerDisplayName,
                    Database = SelectedDatabase ?? "",
                    SourceMode = SelectedSourceMode,
                    SourceFilePath = SourceFilePath ?? "",
                    FilterTable = FilterTable ?? "",
                    FilterLogin = FilterLogin ?? "",
                    SearchText = SearchText ?? "",
                    ExcludeSystemTransactions = true
                };
                File.WriteAllText(sfd.FileName, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
                StatusText = "Investigation saved: " + Path.GetFileName(sfd.FileName);
                Log("Investigation session saved.");
            }
            catch (Exception ex)
            {
                StatusText = "Save investigation error: " + ex.Message;
                MessageBox.Show("Could not save investigation:\n\n" + ex.Message, "PridaNix",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores filters and source settings from a saved session. The log is not read again
        /// until the user clicks Read Log.
        /// </summary>
        private void LoadInvestigation()
        {
            var ofd = new OpenFileDialog
            {
                Title = "Open Investigation",
                Filter = "LorneVan Investigation (*.json)|*.json|All Files (*.*)|*.*"
            };
            if (ofd.ShowDialog() != true) return;
            try
            {
                // A file containing JSON null yields null here, which is reported as empty.
                var session = JsonSerializer.Deserialize<InvestigationSession>(File.ReadAllText(ofd.FileName));
                if (session == null) { StatusText = "Investigation file was empty."; return; }

                FilterTable = session.FilterTable ?? "";
                FilterLogin = session.FilterLogin ?? "";
                SearchText = session.SearchText ?? "";

                // The database is applied only when it appears in the current server's list;
                // otherwise only the status mentions it.
                if (!string.IsNullOrWhiteSpace(session.Database) && Databases.Contains(session.Database))
                    SelectedDatabase = session.Database;

                // A missing or unknown mode is inferred: no path means online, otherwise the mode
                // comes from the extension.
                string mode = session.SourceMode;
                if (string.IsNullOrWhiteSpace(mode) || Array.IndexOf(SourceModes, mode) < 0)
                    mode = string.IsNullOrWhiteSpace(session.SourceFilePath)
                        ? SourceOnline
                        : SourceModeFromPath(session.SourceFilePath);

                // The flag keeps the setter from clearing the file path that is set just below.
                _syncingSourceMode = true;
                SelectedSourceMode = mode;
                _syncingSourceMode = false;

                bool offlinePathMissing = false;
                if (mode == SourceOnline)
                {
                    SourceFilePath = "";
                    SourceType = LogSourceType.OnlineDatabase;
                }
                else if (!string.IsNullOrWhiteSpace(session.SourceFilePath) && File.Exists(session.SourceFilePath))
                {
                    SourceFilePath = session.SourceFilePath;
                    SourceType = SourceTypeFromPath(session.SourceFilePath);
                }
                else
                {
                    // A missing file keeps its path so the user can see which file was expected,
                    // and the status asks them to browse again.
                    SourceFilePath = session.SourceFilePath ?? "";
                    SourceType = SourceTypeFromPath(SourceFilePath);
                    offlinePathMissing = !string.IsNullOrWhiteSpace(SourceFilePath);
                }

                OnPropertyChanged(nameof(HasSourceFile));
                CommandManager.InvalidateRequerySuggested();
                // Refilters the currently loaded data with the restored filters.
                ApplyFilters();
                string dbNote = string.IsNullOrWhiteSpace(session.Database) ? "" : $" Target database: {session.Database}.";
                StatusText = offlinePathMissing
                    ? "Investigation loaded." + dbNote + " Source file not found — click Browse, then Read Log."
                    : "Investigation loaded." + dbNote + " Click Read Log to apply.";
                Log("Investigation loaded from " + Path.GetFileName(ofd.FileName) + ".");
            }
            catch (Exception ex)
            {
                StatusText = "Load investigation error: " + ex.Message;
                MessageBox.Show("Could not load investigation:\n\n" + ex.Message, "PridaNix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps an extension to a mode label. Unknown extensions, including .mdf, map to the .ldf
        /// mode.
        /// </summary>
        private static string SourceModeFromPath(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".ldf" => SourceLdf,
                ".bak" => SourceBak,
                ".trn" => SourceTrn,
                _ => SourceLdf
            };
        }

        /// <summary>
        /// .bak and .trn count as backups and every other extension as a log file. It never returns
        /// OnlineDatabase.
        /// </summary>
        private static LogSourceType SourceTypeFromPath(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".bak" || ext == ".trn" ? LogSourceType.BackupFile : LogSourceType.LogFile;
        }

        private void BrowseForFile()
        {
            // The dialog filter follows the current mode, and online mode offers every supported
            // file type.
            string filter = SelectedSourceMode switch
            {
                SourceLdf => "Transaction log (*.ldf)|*.ldf|All Files (*.*)|*.*",
                SourceBak => "Full backup (*.bak)|*.bak|All Files (*.*)|*.*",
                SourceTrn => "Log backup (*.trn)|*.trn|All Files (*.*)|*.*",
                _ => "Backup Files (*.bak;*.trn)|*.bak;*.trn|Log Files (*.ldf)|*.ldf|Data Files (*.mdf)|*.mdf|Secondary Files (*.ndf)|*.ndf|All Files (*.*)|*.*"
            };
            var ofd = new OpenFileDialog
            {
                Title = "Select Transaction Log File",
                Filter = filter
            };
            if (ofd.ShowDialog() == true)
            {
                SourceFilePath = ofd.FileName;
                var ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
                // Same mapping as SourceTypeFromPath.
                SourceType = ext == ".bak" || ext == ".trn" ? LogSourceType.BackupFile : LogSourceType.LogFile;

                _syncingSourceMode = true;
                // The mode follows the picked extension. For any other extension it keeps a file
                // mode, or moves online mode to the .ldf mode; for example, picking an .mdf while
                // online gives the .ldf mode and type LogFile.
                SelectedSourceMode = ext switch
                {
                    ".ldf" => SourceLdf,
                    ".bak" => SourceBak,
                    ".trn" => SourceTrn,
                    _ => SelectedSourceMode == SourceOnline ? SourceLdf : SelectedSourceMode
                };
                _syncingSourceMode = false;

                OnPropertyChanged(nameof(HasSourceFile));
                CommandManager.InvalidateRequerySuggested();
                StatusText = "Source file: " + Path.GetFileName(SourceFilePath);
            }
        }

        /// <summary>
        /// Returns to online reading and resets the mode to online.
        /// </summary>
        private void ClearSourceFile()
        {
            SourceFilePath = "";
            SourceType = LogSourceType.OnlineDatabase;
            // When called from SelectedSourceMode's setter the mode is already online, so this
            // step is skipped.
            if (!_syncingSourceMode && SelectedSourceMode != SourceOnline)
            {
                _syncingSourceMode = true;
                SelectedSourceMode = SourceOnline;
                _syncingSourceMode = false;
            }
            OnPropertyChanged(nameof(HasSourceFile));
            CommandManager.InvalidateRequerySuggested();
            StatusText = "Switched back to online database source.";
            Log("Cleared offline log file — using online database.");
        }

        /// <summary>
        /// Expects a non-null summary. ClearAll resets the same displays directly instead of
        /// calling this.
        /// </summary>
        private void ApplySummary(LogSummary summary)
        {
            Summary = summary;
            TotalEntriesDisplay = summary.TotalLogEntries.ToString("N0");
            InsertsDisplay = summary.InsertOperations.ToString("N0");
            UpdatesDisplay = summary.UpdateOperations.ToString("N0");
            DeletesDisplay = summary.DeleteOperations.ToString("N0");
            LogSizeDisplay = FormatBytes(summary.TotalLogSizeBytes);
            OnPropertyChanged(nameof(LogDataRangeDisplay));
            OnPropertyChanged(nameof(HasLogDataRange));
        }

        /// <summary>
        /// Drops all loaded and monitored data, selections, scripts and panel state. Filters,
        /// source and connection are left alone.
        /// </summary>
        private void ClearAll()
        {
            _allLogEntries.Clear();
            _allTransactions.Clear();
            LogEntries.Clear();
            SchemaChanges.Clear();
            SelectedSchemaChange = null;
            Transactions.Clear();
            MonitorEntries.Clear();
            _allMonitorEntries.Clear();
            SelectedTransactionEntries.Clear();
            // The setter, given null, clears SelectedTransactionEntries.
            SelectedTransaction = null;
            // The setter, given null, stops the row spinner and clears the row scripts.
            SelectedLogEntry = null;
            OnPropertyChanged(nameof(HasSchemaChanges));
            OnPropertyChanged(nameof(SchemaChangesCountDisplay));
            OnPropertyChanged(nameof(EmptySchemaChangesMessage));
            Summary = null;
            RecoveryScript = "";
            TotalEntriesDisplay = "0";
            InsertsDisplay = "0";
            UpdatesDisplay = "0";
            DeletesDisplay = "0";
            LogSizeDisplay = "0 B";
            OnPropertyChanged(nameof(LogDataRangeDisplay));
            OnPropertyChanged(nameof(HasLogDataRange));
            IsPitPanelOpen = false;
            IsTxnRecoveryPanelOpen = false;
            AffectedTables.Clear();
            ClearLogObjects();
            RowHistories.Clear();
            SelectedHistory = null;
            SelectedEntryChanges.Clear();
            SelectedEntryDetail = null;
            HexViewContent = "Select a log entry and click 'Load Details' to view binary content.";
            ChangeInfoText = "";
            IsolatedCount = 0;
            OnPropertyChanged(nameof(HasLogEntries));
            OnPropertyChanged(nameof(EmptyLogEntriesMessage));
        }

        /// <summary>
        /// Table and login are null-safe and trimmed; the search text is passed as typed.
        /// </summary>
        private LogFilter BuildCurrentFilter()
        {
            return new LogFilter
            {
                TableFilter = (FilterTable ?? "").Trim(),
                LoginFilter = (FilterLogin ?? "").Trim(),
                SearchText = SearchText,
                ExcludeSystemTransactions = true,
            };
        }

        /// <summary>
        /// Re-reads the trial state from LicenseService using the same rule as the constructor.
        /// </summary>
        public void RefreshLicenseDisplay()
        {
            IsTrial = LicenseService.IsTrial;
            TrialText = (IsTrial && LicenseService.Current != null)
                ? $"Trial — {LicenseService.Current.DaysRemaining} day(s) left"
                : "";
        }

        /// <summary>
        /// Every status message passed here goes to the application log at info level.
        /// </summary>
        private void Log(string message) => AppLogService.Info(message);

        /// <summary>
        /// Uses binary units: 1 KB = 1024 bytes, 1 MB = 1,048,576 and 1 GB = 1,073,741,824. For
        /// example, 1536 gives "1.5 KB" and 3,221,225,472 gives "3.00 GB". The decimal separator
        /// follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F2} GB";
        }

        /// <summary>
        /// Loads the entry's detail, then opens a non-modal popup owned by the main window.
        /// </summary>
        private async Task LoadAndShowDataChangesAsync(LogEntry entry)
        {
            if (entry == null) return;
            await LoadEntryDetailAsync(entry);

            // Copies are taken after the load so later selections do not change the popup. If the
            // load returned early or failed, the copies hold whatever the panes showed before.
            var changesSnapshot = SelectedEntryChanges.ToList();
            var infoSnapshot = ChangeInfoText;
            var hexSnapshot = HexViewContent;

            Application.Current.Dispatcher.Invoke(() =>
            {
                var popup = new DataChangesPopup(changesSnapshot, infoSnapshot, hexSnapshot);
                popup.Owner = Application.Current.MainWindow;
                popup.Show();
            });
        }

        /// <summary>
        /// Fetches the binary detail for one LSN. For DML on a known table, it also decodes the
        /// column values into SelectedEntryChanges.
        /// </summary>
        private async Task LoadEntryDetailAsync(LogEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.CurrentLsn)) return;
            // Falls back to the entry's own database name when none is selected.
            string dbName = !string.IsNullOrEmpty(SelectedDatabase) ? SelectedDatabase : entry.DatabaseName;
            if (string.IsNullOrEmpty(dbName)) return;

            try
            {
                IsLoading = true;
                StatusText = $"Loading binary detail for LSN {entry.CurrentLsn}...";

                var svc = new DataChangeService(ConnectionString);
                var detail = await svc.GetEntryDetailAsync(dbName, entry.CurrentLsn, entry.SourceFilePath);
                SelectedEntryDetail = detail;
                HexViewContent = detail.FormattedHexDump;

                if (entry.IsDml && !string.IsNullOrEmpty(entry.TableName))
                {
                    // The whole master list is passed as context for decoding.
                    var (change, diffs) = await svc.DecodeEntryAsync(
                        dbName, entry, detail, _allLogEntries);
                    SelectedEntryChanges.Clear();
                    if (diffs.Count > 0)
                        foreach (var d in diffs) SelectedEntryChanges.Add(d);
                    ChangeInfoText = $"{entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}]"
                        + (string.IsNullOrEmpty(change.PrimaryKeyDisplay) ? "" : $" — PK: {change.PrimaryKeyDisplay}")
                        + $" — {diffs.Count} column(s) decoded";
                }
                else
                {
                    SelectedEntryChanges.Clear();
                    ChangeInfoText = $"{entry.OperationDisplay} — no column data to decode for this operation type";
                }

                StatusText = "Detail loaded.";
                Log($"Loaded detail for LSN {entry.CurrentLsn}");
            }
            catch (Exception ex)
            {
                StatusText = "Error loading detail: " + ex.Message;
                Log("Error: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fills SqlText previews for up to 300 row-level DML entries that lack one, with at most
        /// three lookups in flight at a time.
        /// </summary>
        private async Task EnrichSqlTextsAsync(List<LogEntry> entries, string database, CancellationToken ct)
        {
            // Incremented before the early returns, so even a run that ends up doing nothing makes
            // any older run stop.
            int seq = ++_sqlEnrichSeq;
            if (string.IsNullOrWhiteSpace(database) || string.IsNullOrWhiteSpace(ConnectionString))
                return;

            // Takes the first 300 in list order, which after ReadLogAsync's reverse are the
            // newest.
            var rowDml = entries
                .Where(e => e.IsUserRowDml
                    && !string.IsNullOrEmpty(e.TableName)
                    && !LogEntry.IsDroppedTablePlaceholder(e.TableName)
                    && string.IsNullOrEmpty(e.SqlText))
                .Take(300)
                .ToList();

            if (rowDml.Count == 0) return;

            StatusText = $"Building SQL previews for {rowDml.Count:N0} row change(s)…";
            var changeSvc = new DataChangeService(ConnectionString);
            var logSvc = new TransactionLogService(ConnectionString);
            // Column lists are cached per schema.table ignoring case, so each table is normally
            // fetched once per run.
            var columnCache = new ConcurrentDictionary<string, List<TableColumnInfo>>(
                StringComparer.OrdinalIgnoreCase);
            using var gate = new SemaphoreSlim(3);

            try
            {
                await Task.WhenAll(rowDml.Select(async entry =>
                {
                    // WaitAsync sits outside the try, so a cancellation here exits without calling
                    // Release for a slot that was never taken.
                    await gate.WaitAsync(ct);
                    try
                    {
                        // Checked after every await, so a newer run takes over without the old one
                        // writing previews.
                        if (seq != _sqlEnrichSeq) return;
                        var detail = await changeSvc.GetEntryDetailAsync(database, entry.CurrentLsn, entry.SourceFilePath);
                        if (seq != _sqlEnrichSeq) return;
                        var (change, _) = await changeSvc.DecodeEntryAsync(
                            database, entry, detail, entries);
                        if (seq != _sqlEnrichSeq) return;

                        string cacheKey = $"{entry.SchemaName}.{entry.TableName}";
                        if (!columnCache.TryGetValue(cacheKey, out var cols))
                        {
                            cols = await logSvc.GetTableColumnsAsync(
                                database, entry.SchemaName, entry.TableName, ct);
                            columnCache[cacheKey] = cols;
                        }

                        entry.SqlText = RecoveryService.GenerateCompactOperationSql(entry, change, cols);
                    }
                    catch
                    {
                        // On failure a DML entry gets a short fallback made of its operation name
                        // and bracketed table. The error itself is not reported.
                        if (string.IsNullOrEmpty(entry.SqlText) && entry.IsDml)
                            entry.SqlText = $"{entry.OperationDisplay} [{entry.SchemaName}].[{entry.TableName}]";
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));

                // Restores the normal status in place of the progress message.
                if (seq == _sqlEnrichSeq)
                    StatusText = $"Showing {LogEntries.Count:N0} of {_allLogEntries.Count:N0} entries.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (seq == _sqlEnrichSeq)
                    Log($"SQL preview enrichment: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads decoded old and new values for the selected entry and builds its row undo and redo
        /// scripts plus a one-line summary.
        /// </summary>
        private async Task LoadRowScriptsAsync(LogEntry entry)
        {
            // Taken first, so every later result check compares against this call's number.
            int seq = ++_rowScriptSeq;

            // Entries with no LSN, non-DML entries and entries with no real table get an
            // explanatory message instead of scripts.
            if (string.IsNullOrEmpty(entry.CurrentLsn) || !entry.IsDml ||
                string.IsNullOrEmpty(entry.TableName) || LogEntry.IsDroppedTablePlaceholder(entry.TableName))
            {
                IsRowScriptLoading = false;
                RowUndoScript = "";
                RowRedoScript = "";
                SelectedEntryChanges.Clear();
                // The message is chosen in order: boundary rows first, then DDL, then file reads
                // with no table name, and otherwise a generic note.
                RowDetailInfo = entry.IsTransaction
                    ? $"{entry.OperationDisplay} — transaction boundary rows (BEGIN/COMMIT) do not have row-level scripts. Select an INSERT, UPDATE, or DELETE row."
                    : entry.IsDdl
                    ? $"{entry.OperationDisplay} — DDL operations do not have row-level scripts. Use the Transactions tab to generate a recovery script for the full transaction."
                    : (entry.Source != LogSourceType.OnlineDatabase && string.IsNullOrEmpty(entry.TableName))
                    ? $"{entry.OperationDisplay} — table name is not stored in the backup log. Select the original database in the toolbar and click Read Log so allocation IDs can be resolved."
                    : $"{entry.OperationDisplay} — row-level scripts are only available for INSERT, UPDATE, and DELETE entries.";
                return;
            }

            // Uses the same database fallback as LoadEntryDetailAsync.
            string dbName = !string.IsNullOrEmpty(SelectedDatabase) ? SelectedDatabase : entry.DatabaseName;
            if (string.IsNullOrEmpty(dbName))
            {
                IsRowScriptLoading = false;
                return;
            }

            IsRowScriptLoading = true;
            RowScriptLoadingMessage = $"Loading old/new values and scripts for {entry.OperationDisplay}…";
            RowUndoScript = "";
            RowRedoScript = "";
            SelectedEntryChanges.Clear();
            RowDetailInfo = "Loading old/new column values…";
            StatusText = $"Generating row scripts for LSN {entry.CurrentLsn}...";

            try
            {
                var changeSvc = new DataChangeService(ConnectionString);
                var detail = await changeSvc.GetEntryDetailAsync(dbName, entry.CurrentLsn, entry.SourceFilePath);
                // After each await, the call gives up if a newer selection has started its own
                // load.
                if (seq != _rowScriptSeq) return;

                var (change, diffs) = await changeSvc.DecodeEntryAsync(
                    dbName, entry, detail, _allLogEntries);
                if (seq != _rowScriptSeq) return;

                SelectedEntryChanges.Clear();
                // Diffs whose column name begins with "[" are left out of the grid and out of the
                // changed-column count.
                foreach (var d in diffs.Where(d => !d.ColumnName.StartsWith("[")))
                    SelectedEntryChanges.Add(d);

                var logSvc = new TransactionLogService(ConnectionString);
                var cols = await logSvc.GetTableColumnsAsync(dbName, entry.SchemaName, entry.TableName);
                if (seq != _rowScriptSeq) return;

                RowUndoScript = RecoveryService.GenerateRowUndoScript(dbName, entry, change, cols);
                RowRedoScript = RecoveryService.GenerateRowRedoScript(dbName, entry, change, cols);

                // Stores the compact SQL preview on the entry, so search can match it.
                entry.SqlText = RecoveryService.GenerateCompactOperationSql(entry, change, cols);

                // Example: with three diffs, one named starting with "[" and both others flagged
                // IsChanged, the line reads "2 changed column(s)".
                int changedCols = diffs.Where(d => !d.ColumnName.StartsWith("[") && d.IsChanged).Count();
                RowDetailInfo = $"{entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}]"
                    + (string.IsNullOrEmpty(change.PrimaryKeyDisplay) ? "" : $" — PK: {change.PrimaryKeyDisplay}")
                    + $"  |  {changedCols} changed column(s)  |  LSN: {entry.CurrentLsn}";

                StatusText = "Row scripts ready.";
            }
            catch (Exception ex)
            {
                // A stale call's error is discarded, like its result.
                if (seq != _rowScriptSeq) return;
                SelectedEntryChanges.Clear();
                // Written as SQL comments so the script panes show the error. The copy and open
                // commands become available because the text is not empty.
                RowUndoScript = "-- Error generating undo script: " + ex.Message;
                RowRedoScript = "-- Error generating redo script: " + ex.Message;
                RowDetailInfo = "Error: " + ex.Message;
                StatusText = "Script error: " + ex.Message;
            }
            finally
            {
                // Only the newest call hides the spinner, so an older call finishing late does not
                // hide it while the newer one is still running.
                if (seq == _rowScriptSeq)
                    IsRowScriptLoading = false;
            }
        }

        /// <summary>
        /// Empty text is skipped, leaving the clipboard unchanged.
        /// </summary>
        private static void CopyToClipboard(string text)
        {
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text);
        }

        /// <summary>
        /// Refreshes the history detail list for the current chain; a null chain leaves it empty.
        /// </summary>
        private void LoadHistoryEntries()
        {
            SelectedHistoryEntries.Clear();
            if (SelectedHistory == null) return;
            foreach (var e in SelectedHistory.Changes) SelectedHistoryEntries.Add(e);
        }

        /// <summary>
        /// Flips the isolation mark on the selected transaction and recounts the visible isolated
        /// ones.
        /// </summary>
        private void ToggleIsolation()
        {
            if (SelectedTransaction == null) return;
            SelectedTransaction.IsIsolated = !SelectedTransaction.IsIsolated;
            IsolatedCount = Transactions.Count(t => t.IsIsolated);
            // Refresh the row color binding
            int idx = Transactions.IndexOf(SelectedTransaction);
            // Reinserting the item at the same index and then assigning SelectedTransaction runs
            // the selection setter again. That setter reloads the transaction's entries and
            // point-in-time defaults, and may regenerate the undo script.
            if (idx >= 0) { var tmp = Transactions[idx]; Transactions.RemoveAt(idx); Transactions.Insert(idx, tmp); SelectedTransaction = tmp; }
            Log($"Transaction {SelectedTransaction.TransactionId} {(SelectedTransaction.IsIsolated ? "isolated" : "un-isolated")}. Total isolated: {IsolatedCount}");
        }

        /// <summary>
        /// Clears the mark on both the master and the visible lists, then refills Transactions with
        /// the same items.
        /// </summary>
        private void ClearIsolation()
        {
            foreach (var txn in _allTransactions.Concat(Transactions)) txn.IsIsolated = false;
            IsolatedCount = 0;
            // Force refresh
            var temp = Transactions.ToList();
            Transactions.Clear();
            foreach (var t in temp) Transactions.Add(t);
            Log("All transaction isolations cleared.");
        }

        /// <summary>
        /// Collects isolated transactions from the visible list only and builds one undo script for
        /// all of them, shown in the transaction panel.
        /// </summary>
        private async Task GenerateIsolationUndoAsync()
        {
            var isolated = Transactions.Where(t => t.IsIsolated).ToList();
            if (isolated.Count == 0) return;
            try
            {
                IsLoading = true;
                LoadingMessage = "Generating isolation undo script…";
                StatusText = $"Generating isolation undo for {isolated.Count} transaction(s)...";
                var svc = new RecoveryService(ConnectionString);
                var script = await svc.GenerateIsolationUndoScriptAsync(SelectedDatabase, isolated);
                ApplyRecoveryScript(script.SqlScript, innerTab: 1);
                StatusText = $"Isolation undo script generated: {script.AffectedRows} operations across {isolated.Count} transaction(s).";
                Log("Isolation undo script: " + script.Description);
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
                Log("Error generating isolation undo: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ToggleMonitoring()
        {
            if (IsMonitoring) StopMonitoring();
            else StartMonitoring();
        }

        /// <summary>
        /// Records the newest LSN and RowId from everything already loaded, then starts a poll
        /// timer.
        /// </summary>
        private void StartMonitoring()
        {
            var loaded = _allLogEntries.Concat(_allMonitorEntries).ToList();
            // Takes the highest LSN by ordinal string order; with nothing loaded it is the empty
            // string.
            _lastMonitorLsn = loaded.Select(e => e.CurrentLsn).DefaultIfEmpty("").Max(StringComparer.Ordinal) ?? "";
            _monitorBaseRowId = loaded.Select(e => e.RowId).DefaultIfEmpty(0).Max();
            // The interval is at least one second. A later change to MonitorIntervalSeconds does
            // not affect a timer that is already running.
            var seconds = Math.Max(1, MonitorIntervalSeconds);
            _monitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            // DispatcherTimer raises Tick on the UI thread, so each poll starts there.
            // MonitorTickAsync catches its own errors.
            _monitorTimer.Tick += async (_, _) => await MonitorTickAsync();
            _monitorTimer.Start();
            IsMonitoring = true;
            MonitorStatus = $"Monitoring every {seconds} s — waiting for new entries…";
            Log("Real-time monitoring started.");
        }

        /// <summary>
        /// Stops and discards the timer. A poll already awaiting the database still finishes and
        /// applies its results.
        /// </summary>
        public void StopMonitoring()
        {
            _monitorTimer?.Stop();
            _monitorTimer = null;
            // Reset so a later start is not blocked by this flag.
            _monitorBusy = false;
            IsMonitoring = false;
            MonitorStatus = $"Stopped — {_monitorTotalNew:N0} new entries detected.";
            Log("Real-time monitoring stopped.");
        }

        /// <summary>
        /// One poll: fetches entries after _lastMonitorLsn, numbers them, adds the user-visible
        /// ones to the master list, then rebuilds the filters, transactions and summary.
        /// </summary>
        private async Task MonitorTickAsync()
        {
            if (!IsConnected || string.IsNullOrEmpty(SelectedDatabase)) return;
            // Skips ticks while a previous poll is still awaiting.
            if (_monitorBusy) return;
            _monitorBusy = true;
            try
            {
                var svc = new TransactionLogService(ConnectionString);
                var monitorFilter = new LogFilter
                {
                    ExcludeSystemTransactions = true,
                };
                // Only system transactions are excluded here; the table, login and search filters
                // are not applied to the fetch.
                var (newEntries, newMax) = await svc.ReadNewEntriesAsync(SelectedDatabase, _lastMonitorLsn, monitorFilter);

                if (newEntries.Count > 0)
                {
                    // The new lower bound is saved only when something arrived.
                    _lastMonitorLsn = newMax;
                    foreach (var entry in newEntries)
                    {
                        // RowIds continue from the base; for example, base 5000 with three new
                        // entries gives 5001, 5002 and 5003.
                        entry.RowId = ++_monitorBaseRowId;
                        _allMonitorEntries.Add(entry);
                    }

                    // Metadata is enriched over the whole monitor buffer, so earlier entries can
                    // gain details from rows that arrived later.
                    TransactionLogService.EnrichTransactionMetadata(_allMonitorEntries);
                    TransactionLogService.StampDdlObjectNames(_allMonitorEntries);

                    // Ghost cleanup rows, noise DML and named system transactions stay in the
                    // monitor buffer but are not added to the master list.
                    foreach (var entry in newEntries)
                    {
                        if (!TransactionLogService.IsGhostCleanup(entry)
                            && !entry.IsNoiseDml
                            && !TransactionLogService.IsNamedSystemTxn(entry))
                            _allLogEntries.Add(entry);
                    }

                    ApplyMonitorFilters();
                    // Transactions and the summary are rebuilt in RowId order. ApplyFilters, just
                    // below, rebuilds both again from the master list in LSN order.
                    var cleanedForTxns = _allLogEntries
                        .OrderBy(e => e.RowId).ToList();
                    _allTransactions = TransactionLogService.BuildTransactions(cleanedForTxns);
                    ApplySummary(TransactionLogService.BuildSummary(cleanedForTxns, _allTransactions));
                    ApplyFilters();
                    MonitorStatus = $"Monitoring — {_monitorTotalNew:N0} new entries ({newEntries.Count} last poll at {DateTime.Now:HH:mm:ss})";
                    Log($"Monitor: +{newEntries.Count} entries (total new: {_monitorTotalNew:N0})");
                }
                else
                {
                    MonitorStatus = $"Monitoring — no new entries (last check: {DateTime.Now:HH:mm:ss})";
                }
            }
            catch (Exception ex)
            {
                MonitorStatus = "Monitor error: " + ex.Message;
                Log("Monitor error: " + ex.Message);
            }
            finally
            {
                _monitorBusy = false;
            }
        }

        /// <summary>
        /// Filters the monitor buffer into MonitorEntries and stores the visible count in
        /// _monitorTotalNew. No caller here uses the returned count.
        /// </summary>
        private int ApplyMonitorFilters()
        {
            // Noise is stripped from the raw buffer on every run.
            var src = TransactionLogService.StripNoise(_allMonitorEntries);
            IEnumerable<LogEntry> filtered = src;
            if (MonitorFilterUseDuration)
            {
                var (start, end) = ResolveDuration(MonitorFilterDuration);
                // && binds tighter than ||, so an entry passes when it has no begin time or when
                // its begin time falls between start and end. For example, "Last 2 Hours" at 15:00
                // keeps begin times from 13:00 to 15:00 and every entry with no begin time.
                filtered = filtered.Where(e => e.TransactionBeginTime == DateTime.MinValue || e.TransactionBeginTime >= start && e.TransactionBeginTime <= end);
            }
            else
            {
                // Without a duration, the start and end bounds each apply only when their date is
                // set. CombineDateTime adds the time text to each date.
                if (MonitorFilterStartTime.HasValue)
                {
                    var start = CombineDateTime(MonitorFilterStartTime.Value, MonitorFilterStartTimeText);
                    filtered = filtered.Where(e => e.TransactionBeginTime == DateTime.MinValue || e.TransactionBeginTime >= start);
                }
                if (MonitorFilterEndTime.HasValue)
                {
                    var end = CombineDateTime(MonitorFilterEndTime.Value, MonitorFilterEndTimeText);
                    filtered = filtered.Where(e => e.TransactionBeginTime == DateTime.MinValue || e.TransactionBeginTime <= end);
                }
            }
            if (!string.IsNullOrWhiteSpace(MonitorFilterTable))
            {
                // Transaction ids come from the raw buffer, so a boundary row stays when any row
                // of its transaction touches the table, as in ApplyFilters.
                var tableTxnIds = _allMonitorEntries
                    .Where(e => EntryMatchesTableFilter(e, MonitorFilterTable) && !string.IsNullOrEmpty(e.TransactionId))
                    .Select(e => e.TransactionId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                filtered = filtered.Where(e =>
                    EntryMatchesTableFilter(e, MonitorFilterTable)
                    || (!string.IsNullOrEmpty(e.TransactionId)
                        && tableTxnIds.Contains(e.TransactionId)
                        && (e.IsTransaction || string.IsNullOrEmpty(e.TableName))));
            }
            if (!string.IsNullOrWhiteSpace(MonitorFilterLogin))
                filtered = filtered.Where(e => e.LoginName.Contains(MonitorFilterLogin, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(MonitorFilterTransactionId))
                filtered = filtered.Where(e => e.TransactionId.Contains(MonitorFilterTransactionId, StringComparison.OrdinalIgnoreCase));
            var result = filtered.ToList();
            MonitorEntries.Clear();
            foreach (var entry in result) MonitorEntries.Add(entry);
            // Replaced with the filtered count on every run.
            _monitorTotalNew = result.Count;
            OnPropertyChanged(nameof(MonitorTotalNewDisplay));
            return result.Count;
        }

        /// <summary>
        /// Resets to the last hour. The start date comes from the time one hour ago, so at 00:30
        /// the start is the previous day at 11:30 PM and the end is today at 12:30 AM.
        /// </summary>
        private void ClearMonitorFilters()
        {
            MonitorFilterUseDuration = true;
            MonitorFilterDuration = "Last 1 Hour";
            var now = DateTime.Now;
            var oneHourAgo = now.AddHours(-1);
            MonitorFilterStartTime = oneHourAgo.Date;
            MonitorFilterEndTime = now.Date;
            MonitorFilterStartTimeText = oneHourAgo.ToString("h:mm tt");
            MonitorFilterEndTimeText = now.ToString("h:mm tt");
            MonitorFilterTable = "";
            MonitorFilterLogin = "";
            MonitorFilterTransactionId = "";
            ApplyMonitorFilters();
        }

        /// <summary>
        /// Matches the bare table name, schema.table, a partial schema.table,
        /// or the resolved allocation-unit name.
        /// </summary>
        private static bool EntryMatchesTableFilter(LogEntry e, string filter)
        {
            // An empty filter matches everything.
            if (string.IsNullOrWhiteSpace(filter)) return true;
            string f = filter.Trim();
            string qualified = string.IsNullOrEmpty(e.SchemaName)
                ? e.TableName
                : e.SchemaName + "." + e.TableName;
            // Example for an entry on dbo.Orders: "dbo.Orders" and "Orders" match exactly, "Ord"
            // matches as a substring of the qualified name, and any text found in AllocUnitName
            // also matches.
            return qualified.Equals(f, StringComparison.OrdinalIgnoreCase)
                || e.TableName.Equals(f, StringComparison.OrdinalIgnoreCase)
                || qualified.Contains(f, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(e.AllocUnitName)
                    && e.AllocUnitName.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Filter dropdown uses schema.table; transaction rows use bare table name.
        /// </summary>
        private static bool TableFilterMatchesName(string tableName, string filter)
        {
            // An empty filter matches everything.
            if (string.IsNullOrWhiteSpace(filter)) return true;
            string f = filter.Trim();
            if (tableName.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;

            // A dot that is neither the first nor the last character splits off a bare name, so
            // "dbo.Orders" matches a transaction's "Orders". Filters such as ".Orders" or "dbo."
            // skip this step and fall through to the substring test.
            int dot = f.LastIndexOf('.');
            if (dot > 0 && dot < f.Length - 1)
            {
                string bare = f.Substring(dot + 1);
                if (tableName.Equals(bare, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return tableName.Contains(f, StringComparison.OrdinalIgnoreCase);
        }

        private static string QualifyTableName(string schema, string table)
        {
            // Returns "" when there is no table, the bare table when there is no schema, and
            // schema.table otherwise.
            if (string.IsNullOrWhiteSpace(table)) return "";
            if (string.IsNullOrWhiteSpace(schema)) return table;
            return schema + "." + table;
        }

        // --- Log Objects tree ---

        private void RebuildLogObjects(IEnumerable<LogEntry> entries)
        {
            // Counts rows per schema.table for user row DML and DDL, ignoring dropped-table
            // placeholders, and sorts by name ignoring case.
            var tableCounts = entries
                .Where(e => (e.IsUserRowDml || e.IsDdl)
                    && !LogEntry.IsDroppedTablePlaceholder(e.TableName))
                .Select(e => QualifyTableName(e.SchemaName, e.TableName))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, Count: g.Count()))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The previous selection is captured before the old nodes are removed.
            // RebuildLogObjects is called only from ReadLogAsync after ClearAll has emptied
            // LogObjects, so on that path the captured set is empty and ALL ends up selected.
            var previouslySelected = LogObjects
                .Where(n => !n.IsAll && n.IsSelected)
                .Select(n => n.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var previousAll = LogObjects.FirstOrDefault(n => n.IsAll);
            // When there was no ALL node before, ALL counts as selected.
            bool wasAll = previousAll?.IsSelected ?? true;

            ClearLogObjects();
            _suppressObjectSelection = true;
            try
            {
                int total = tableCounts.Sum(c => c.Count);
                // ALL's count is the sum of the table counts. It starts selected when it was
                // selected before or when no table was.
                var all = new LogObjectNode { Name = "ALL", IsAll = true, ChangeCount = total, IsSelected = wasAll || previouslySelected.Count == 0 };
                all.SelectionChanged += OnLogObjectSelectionChanged;
                LogObjects.Add(all);

                foreach (var (name, count) in tableCounts)
                {
                    // A table keeps its checkmark only when ALL is not selected and the same name
                    // was selected before.
                    var node = new LogObjectNode
                    {
                        Name = name,
                        ChangeCount = count,
                        IsSelected = !all.IsSelected && previouslySelected.Contains(name)
                    };
                    node.SelectionChanged += OnLogObjectSelectionChanged;
                    LogObjects.Add(node);
                }

                // If none of the previously selected tables exists any more, ALL is selected so
                // the view is not filtered down to nothing. For example, with dbo.A and dbo.B
                // selected before, new data containing only dbo.B keeps dbo.B selected; data
                // containing neither selects ALL.
                if (!all.IsSelected)
                {
                    if (!LogObjects.Any(n => !n.IsAll && n.IsSelected))
                        all.IsSelected = true;
                }
            }
            finally
            {
                _suppressObjectSelection = false;
                OnPropertyChanged(nameof(HasLogObjects));
            }
        }

        private void ClearLogObjects()
        {
            // Handlers are removed before the nodes are dropped, so old nodes no longer call into
            // this view model.
            foreach (var n in LogObjects)
                n.SelectionChanged -= OnLogObjectSelectionChanged;
            LogObjects.Clear();
            OnPropertyChanged(nameof(HasLogObjects));
        }

        private void SelectAllLogObjects()
        {
            // Selects ALL and clears every table without refiltering; callers run ApplyFilters
            // themselves.
            if (LogObjects.Count == 0) return;
            _suppressObjectSelection = true;
            try
            {
                foreach (var n in LogObjects)
                    n.IsSelected = n.IsAll;
            }
            finally
            {
                _suppressObjectSelection = false;
            }
        }

        private void OnLogObjectSelectionChanged(object sender, EventArgs e)
        {
            // Ignores events caused by the code's own changes, both below and in the rebuild and
            // select-all methods.
            if (_suppressObjectSelection || sender is not LogObjectNode node) return;
            _suppressObjectSelection = true;
            try
            {
                // Rules: checking ALL clears the tables, checking a table clears ALL, and clearing
                // the last table checks ALL again. Unchecking ALL while no table is checked
                // matches no branch, so nothing is selected; GetSelectedObjectFilters then returns
                // an empty list, which ApplyFilters treats as no object filter.
                if (node.IsAll && node.IsSelected)
                {
                    foreach (var n in LogObjects.Where(n => !n.IsAll))
                        n.IsSelected = false;
                }
                else if (!node.IsAll && node.IsSelected)
                {
                    var all = LogObjects.FirstOrDefault(n => n.IsAll);
                    if (all != null) all.IsSelected = false;
                }
                else if (!node.IsAll && !node.IsSelected)
                {
                    if (!LogObjects.Any(n => !n.IsAll && n.IsSelected))
                    {
                        var all = LogObjects.FirstOrDefault(n => n.IsAll);
                        if (all != null) all.IsSelected = true;
                    }
                }
            }
            finally
            {
                _suppressObjectSelection = false;
            }

            // Refilters once, after all the related checkmarks are settled.
            ApplyFilters();
        }

        /// <summary>All objects selected = no table filter. Subset = filter to those objects.</summary>
        private List<string> GetSelectedObjectFilters()
        {
            // With no tree built yet, there is no object filter.
            if (LogObjects.Count == 0) return new List<string>();
            var all = LogObjects.FirstOrDefault(n => n.IsAll);
            // A missing or selected ALL node also means no object filter.
            if (all == null || all.IsSelected) return new List<string>();
            return LogObjects.Where(n => !n.IsAll && n.IsSelected)
                .Select(n => n.Name)
                .ToList();
        }
    }
}
