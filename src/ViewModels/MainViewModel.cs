using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;
using GardeVio.Api;
using GardeVio.Services;

namespace GardeVio.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Minimum gap between automatic reconnect attempts during polling.
    /// </summary>
    private static readonly TimeSpan AutoReconnectCooldown = TimeSpan.FromSeconds(30);

    public MainViewModel()
    {
        LogMessages = [];
        Sections = [];

        // Initialize API URL based on dev mode
        ApiBaseUrl = App.UseDevUrl && !string.IsNullOrEmpty(App.DevApiBaseUrl)
            ? App.DevApiBaseUrl
            : "https://teldalix.example/connect_api/";
    }

    [ObservableProperty]
    private string apiBaseUrl;

    [ObservableProperty]
    private string eventName = "TeldaLix Event";

    [ObservableProperty]
    private bool isBcs5Connected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartBcs5))]
    private bool isBcs5Initialized;

    [ObservableProperty]
    private bool isPolling;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = "Add sections and start BCS5";

    [ObservableProperty]
    private string statusColor = "Gray";

    [ObservableProperty]
    private ObservableCollection<SectionViewModel> sections;

    [ObservableProperty]
    private SectionViewModel? selectedSection;

    [ObservableProperty]
    private ObservableCollection<string> logMessages;

    // Development mode flag
    public bool IsDevMode => App.UseDevUrl;

    /// <summary>
    /// Shared BCS5 client service - used by all sections
    /// </summary>
    internal readonly Bcs5ClientService Bcs5Client = new();

    // Polling timer
    private System.Windows.Threading.DispatcherTimer? _pollingTimer;
    private bool _isPollingInProgress;
    /// <summary>
    /// MinValue makes the first lost-connection poll try reconnecting at once.
    /// </summary>
    private DateTime _lastAutoReconnectAttemptUtc = DateTime.MinValue;

    /// <summary>Notifies UI that CanStartBcs5 may have changed</summary>
    internal void NotifyCanStartBcs5Changed() => OnPropertyChanged(nameof(CanStartBcs5));

    /// <summary>
    /// Whether BCS5 can be started — requires BCS5 not yet initialized
    /// and at least one section validated.
    /// </summary>
    public bool CanStartBcs5 =>
        !IsBcs5Initialized &&
        Sections.Any(s => s.IsValidated);

    [RelayCommand]
    private void AddSection()
    {
        var section = new SectionViewModel(this);
        Sections.Add(section);
        SelectedSection = section;
        Log("Section slot added");
        // CanStartBcs5 is computed, so it must be raised by hand whenever Sections changes.
        OnPropertyChanged(nameof(CanStartBcs5));
    }

    [RelayCommand]
    private void RemoveSection(SectionViewModel? section)
    {
        if (section == null) return;

        // Cannot remove already-loaded sections — BCS5 expects all originally
        // initialized sections to be present for polling/result routing.
        if (section.IsLoaded)
        {
            Log($"Cannot remove loaded section {section.SectionLetter}");
            return;
        }

        // Disposed before removal so the section releases its resources while still reachable.
        section.Dispose();
        Sections.Remove(section);
        if (SelectedSection == section)
        {
            // Falls back to the last slot, or null when the list becomes empty.
            SelectedSection = Sections.LastOrDefault();
        }
        Log("Section removed");
        OnPropertyChanged(nameof(CanStartBcs5));
    }

    internal void Log(string message)
    {
        var timestamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Invoke marshals the change onto the UI thread because Log is called from awaited
        // continuations; with no Application (e.g. during shutdown) only the NLog line is written.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            // Newest entries go first; trimming from the end keeps at most 500.
            LogMessages.Insert(0, timestamped);
            // Keep only last 500 messages
            if (LogMessages.Count > 500)
            {
                LogMessages.RemoveAt(LogMessages.Count - 1);
            }
        });
        Logger.Info(message);
    }

    [RelayCommand]
    private void ClearLog()
    {
        LogMessages.Clear();
    }

    /// <summary>
    /// Start BCS5 with all validated sections.
    /// Each section auto-loads player/movement data before initialization.
    /// </summary>
    [RelayCommand]
    private async Task StartBcs5()
    {
        // IsBusy blocks overlapping Start/Reset/Reconnect runs; IsBcs5Initialized prevents a
        // second initialize over a running event.
        if (IsBusy || IsBcs5Initialized)
            return;

        IsBusy = true;
        try
        {
            // Collect validated sections
            var validatedSections = Sections.Where(s => s.IsValidated).ToList();

            if (!validatedSections.Any())
            {
                StatusMessage = "No validated sections";
                StatusColor = "Orange";
                Log("Cannot start: no validated sections. Test Connection first.");
                return;
            }

            // Step 1: Load data for each section (players + movement + hand records)
            StatusMessage = "Loading section data...";
            StatusColor = "Orange";

            // A section missing players or movement is skipped, not fatal; the others still start.
            foreach (var sec in validatedSections)
            {
                Log($"[{sec.SectionLetter}] Fetching players...");
                var players = await sec.ApiCommunicator.GetPlayersAsync();
                if (!players.Any())
                {
                    var reason = sec.ApiCommunicator.Errors.Any()
                        ? string.Join("; ", sec.ApiCommunicator.Errors)
                        : "API returned no players";
                    Log($"[{sec.SectionLetter}] No players — {reason} — skipping");
                    continue;
                }

                Log($"[{sec.SectionLetter}] Fetching movement...");
                var movement = await sec.ApiCommunicator.GetMovementAsync();
                // Movement with no rounds is skipped here, which also keeps the Max over rounds
                // below from throwing on an empty sequence.
                if (movement == null || !movement.Rounds.Any())
                {
                    var reason = sec.ApiCommunicator.Errors.Any()
                        ? string.Join("; ", sec.ApiCommunicator.Errors)
                        : "API returned no movement data";
                    Log($"[{sec.SectionLetter}] No movement — {reason} — skipping");
                    continue;
                }

                Log($"[{sec.SectionLetter}] Fetching hand records...");
                var handRecords = await sec.ApiCommunicator.GetHandRecordsAsync();
                // Hand records are optional; an empty list still lets the section start.
                if (handRecords.Any())
                {
                    Log($"[{sec.SectionLetter}] {handRecords.Count} hand record(s) loaded");
                }

                sec.SetCachedData(players, movement, handRecords);
                Log($"[{sec.SectionLetter}] Loaded: {players.Count} players, " +
                    $"{movement.Rounds.Count} rounds, {movement.Rounds.Max(r => r.Tables.Count)} tables");
            }

            // Step 2: Build section data for all loaded sections
            var readySections = validatedSections
                .Where(s => s.Players.Any() && s.MovementData != null)
                .Select(s => new DataTransformer.SectionData
                {
                    Players = s.Players,
                    Movement = s.MovementData!,
                    SectionLetter = s.SectionLetter,
                    EventName = s.ValidationResponse?.EventName ?? EventName,
                    HandRecords = s.HandRecords
                })
                .ToList();

            if (!readySections.Any())
            {
                StatusMessage = "No sections have complete data";
                StatusColor = "Red";
                return;
            }

            // Step 3: Build multi-section InitDTO
            StatusMessage = "Building BCS5 initialization data...";
            Log($"Building InitDTO for {readySections.Count} section(s)...");

            var initDto = DataTransformer.BuildMultiSectionInitDto(readySections, EventName);

            if (initDto.ValidationMessages != null && initDto.ValidationMessages.Any())
            {
                foreach (var msg in initDto.ValidationMessages)
                {
                    Log($"  Validation: {msg}");
                }
            }

            // Step 4: Connect to BCS5
            StatusMessage = "Connecting to Bridgemate Data Connector...";
            Log("Connecting to BCS5 Data Connector...");

            // Connect and initialize run on the thread pool so the UI thread stays responsive;
            // property updates happen after the await back on the UI context.
            var (connected, connectMessage) = await Task.Run(() => Bcs5Client.ConnectAsync());
            IsBcs5Connected = connected;
            Log(connectMessage);

            if (!connected)
            {
                StatusMessage = $"BCS5 connection failed: {connectMessage}";
                StatusColor = "Red";
                return;
            }

            // Step 5: Initialize with data including hand records
            StatusMessage = "Initializing BCS5...";

            var handRecordCount = initDto.Handrecords?.Length ?? 0;
            if (handRecordCount > 0)
            {
                Log($"Hand records queued for BCS5: {handRecordCount} record(s)");
            }
            else
            {
                Log("No hand records were received for this section set; sending BCS5 initialization without hand records.");
            }

            Log("Sending initialization data to BCS5...");

            var (initialized, initMessage) = await Task.Run(() =>
                Bcs5Client.InitializeAsync(initDto));
            IsBcs5Initialized = initialized;
            Log(initMessage);

            if (!initialized)
            {
                StatusMessage = $"BCS5 initialization failed: {initMessage}";
                StatusColor = "Red";
                return;
            }

            // Step 6: Mark BCS5 state and auto-start polling
            var finallyLoadedSections = validatedSections
                .Where(s => s.Players.Any() && s.MovementData != null)
                .ToList();
            foreach (var sec in finallyLoadedSections)
            {
                sec.MarkAsLoaded();
            }
            // Notify all sections that BCS5 init state changed (to disable Remove button)
            foreach (var sec in Sections)
            {
                sec.NotifyBcs5StateChanged();
            }

            // Run an initial pull-results for loaded sections.
            // This is important for rejoin/reconnect workflows when a section
            // was previously scored on another computer and VELRATO already has
            // results; manual sections may intentionally have no VELRATO results yet.
            StatusMessage = "Loading existing VELRATO results...";
            StatusColor = "Orange";
            Log("Running initial pull-results from VELRATO for loaded section(s)...");
            // Pulls run one section at a time and before polling starts, so existing results are
            // in place before new scores are forwarded.
            foreach (var sec in finallyLoadedSections)
            {
                await sec.PullResultsCommand.ExecuteAsync(null);
            }

            // Start automatic polling after the initial results pull.
            StartPolling();

            var sectionLetters = string.Join(", ", readySections.Select(s => s.SectionLetter));
            StatusMessage = $"Running  {readySections.Count} section(s): {sectionLetters}";
            StatusColor = "Green";
            Log($"BCS5 initialized with section(s) {sectionLetters}  polling started");
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusColor = "Red";
            Log($"Start BCS5 error: {ex.Message}");
            Logger.Error(ex, "Error in StartBcs5");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reset BCS5: clears all Bridgemate data connector data (empty initialize) then
    /// re-initializes using the already-loaded data (cached players/movement/hand records)
    /// for every loaded section. Does not require VELRATO's cooperation. Useful to
    /// recover Bridgemates that are out of sync after a restart.
    /// </summary>
    [RelayCommand]
    private async Task ResetBcs5()
    {
        if (IsBusy || !IsBcs5Initialized)
            return;

        var confirm = MessageBox.Show(
            "Reset will clear all Bridgemate servers and re-initialize the players, movement, and current results that are currently stored on TeldaLix for every loaded section.\n\n" +
            "DATA THAT HAS NOT BE SENT TO TELDALIX WILL BE LOST.\n\n" +
            "Use this if the Bridgemates are out of sync, were reset, or show stale data. " +
            "Polling will pause briefly during the reset and then resume.\n\n" +
            "Continue with the reset?",
            "Confirm Reset BCS5",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);

        if (confirm != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            StatusMessage = "Resetting BCS5...";
            StatusColor = "Orange";
            Log("Resetting BCS5  clearing servers and re-uploading data...");

            // Polling is paused first so no tick reads or forwards results while the servers are
            // cleared and reloaded.
            StopPolling();

            // Step 1: Clear all Bridgemate data connector data.
            Log("Clearing Data Connector data...");
            var (cleared, clearMessage) = await Task.Run(() => Bcs5Client.ClearDataAsync());
            Log(clearMessage);
            // On clear failure polling stays stopped and IsBcs5Initialized stays true, so Reset
            // can be retried.
            if (!cleared)
            {
                StatusMessage = $"Failed to clear data: {clearMessage}";
                StatusColor = "Red";
                return;
            }

            // Step 2: Re-initialize with the sections that were already loaded (no VELRATO fetch)
            var loadedSections = Sections
                .Where(s => s.IsLoaded && s.Players.Any() && s.MovementData != null)
                .Select(s => new DataTransformer.SectionData
                {
                    Players = s.Players,
                    Movement = s.MovementData!,
                    SectionLetter = s.SectionLetter,
                    EventName = s.ValidationResponse?.EventName ?? EventName,
                    HandRecords = s.HandRecords
                })
                .ToList();

            if (!loadedSections.Any())
            {
                StatusMessage = "No loaded sections to reset";
                StatusColor = "Red";
                return;
            }

            var initDto = DataTransformer.BuildMultiSectionInitDto(loadedSections, EventName);
            var (initialized, initMessage) = await Task.Run(() =>
                Bcs5Client.InitializeAsync(initDto));
            // A failed re-initialize sets this false, which leaves polling stopped and re-enables
            // Start.
            IsBcs5Initialized = initialized;
            Log(initMessage);

            if (initialized)
            {
                // Clear each section's result cache so stale results don't
                // get re-sent after polling restarts.
                foreach (var sec in Sections)
                {
                    sec.ResetState();
                }

                // Re-apply IsLoaded state so StartPolling's guard passes
                foreach (var sec in Sections.Where(s => s.IsValidated && s.Players.Any() && s.MovementData != null))
                {
                    sec.MarkAsLoaded();
                }
                // Notify all sections for Remove button update
                foreach (var sec in Sections)
                {
                    sec.NotifyBcs5StateChanged();
                }
                // Resume polling so new scores flow through after the reset
                if (!IsPolling)
                {
                    StartPolling();
                }
                StatusMessage = "BCS5 reset complete  polling for results";
                StatusColor = "Green";
                Log("BCS5 reset complete. Bridgemate servers cleared, data resent to BCS5.");
                return;
            }

            StatusMessage = $"Reset failed: {initMessage}";
            StatusColor = "Red";
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusColor = "Red";
            Log($"Reset error: {ex.Message}");
            Logger.Error(ex, "Error in ResetBcs5");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reconnect to BCS5: resends the "Continue" command so the Data Connector
    /// resumes the current event with the data already on its side, without
    /// clearing or re-uploading anything. Useful if the link between this app
    /// and BCS5 was interrupted (e.g., BCS5 restarted) but the event data is
    /// still valid.
    /// </summary>
    [RelayCommand]
    private async Task ReconnectBcs5()
    {
        if (IsBusy || !IsBcs5Initialized)
            return;

        var confirm = MessageBox.Show(
            "Reconnect tells the Bridgemate Data Connector to resume the current event using the existing data, without clearing or re-uploading anything.\n\n" +
            "Use this if the link between this app and BCS5 was interrupted (for example, BCS5 was restarted) and you just need to re-establish communication.\n\n" +
            "Continue with the reconnect?",
            "Confirm Reconnect BCS",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Cancel);

        if (confirm != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            StatusMessage = "Reconnecting to BCS5...";
            StatusColor = "Orange";
            Log("Sending Continue to BCS5 to reconnect...");

            var (success, message) = await Task.Run(() => Bcs5Client.ContinueAsync());
            Log(message);

            // Polling restarts only if it was stopped; an existing timer is left running.
            if (success)
            {
                StatusMessage = "Reconnected to BCS5";
                StatusColor = "Green";
                Log("BCS5 reconnected — resuming polling");
                if (!IsPolling)
                {
                    StartPolling();
                }
            }
            else
            {
                StatusMessage = $"Reconnect failed: {message}";
                StatusColor = "Red";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusColor = "Red";
            Log($"Reconnect error: {ex.Message}");
            Logger.Error(ex, "Error in ReconnectBcs5");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stop BCS5: ends polling, disconnects from BCS5,
    /// and marks all sections as not loaded (BCS5 no longer running).
    /// </summary>
    [RelayCommand]
    private async Task StopBcs5()
    {
        // Confirmation is asked only when something is active; with nothing running Stop just
        // tidies state silently.
        if (IsBcs5Initialized || IsBcs5Connected || IsPolling)
        {
            var confirm = MessageBox.Show(
                "Stop will end result polling and disconnect from the Bridgemate Data Connector.\n\n" +
                "All loaded sections will be marked as not loaded in this app. The Bridgemate servers themselves are not cleared, but no further results will be fetched or forwarded to VELRATO until you start BCS5 again.\n\n" +
                "Continue and stop BCS5?",
                "Confirm Stop BCS5",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);

            if (confirm != MessageBoxResult.OK)
                return;
        }

        StopPolling();

        // Flags are cleared after disconnect whatever it returns; this method has no catch, so an
        // exception here leaves the flags set.
        await Task.Run(() => Bcs5Client.DisconnectAsync());
        IsBcs5Connected = false;
        IsBcs5Initialized = false;

        // All previously loaded sections are no longer loaded
        foreach (var sec in Sections)
        {
            sec.ResetState();
            sec.NotifyBcs5StateChanged();
        }

        StatusMessage = "Stopped";
        StatusColor = "Gray";
        Log("Polling stopped and disconnected from BCS5");
    }

    private void StartPolling()
    {
        // Reentry guard: Reset and Reconnect call this while a timer may already exist, and a
        // second timer would double the polling.
        if (_pollingTimer != null)
            return;

        // The in-progress flag is left as it is: a poll from a timer dropped by StopPolling clears
        // it when it ends, and until then the new timer's ticks wait for it.
        _pollingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5) // Poll every 5 seconds
        };
        _pollingTimer.Tick += OnPollingTimerTick;
        _pollingTimer.Start();
        IsPolling = true;
        Log("Result polling started (every 5 seconds)");
    }

    /// <summary>
    /// async void is required by the Tick event signature; exceptions must be caught here because
    /// nothing awaits this handler.
    /// </summary>
    private async void OnPollingTimerTick(object? sender, EventArgs e)
    {
        // DispatcherTimer keeps ticking while an async handler awaits; without this flag a slow
        // poll (over 5 s) would overlap the next tick and send the same results twice.
        if (_isPollingInProgress)
            return;

        _isPollingInProgress = true;
        try
        {
            await PollAndDistributeResults();
        }
        catch (Exception ex)
        {
            Log($"Polling error: {ex.Message}");
            Logger.Error(ex, "Unhandled polling error");
        }
        finally
        {
            // Cleared in finally so a thrown poll cannot leave the flag stuck and silence every
            // later tick.
            _isPollingInProgress = false;
        }
    }

    private void StopPolling()
    {
        _pollingTimer?.Stop();
        // Nulling the timer is what lets StartPolling create a fresh one later.
        _pollingTimer = null;
        IsPolling = false;
    }

    /// <summary>
    /// Poll BCS5 for new results once, then distribute to all loaded sections.
    /// A null result means the poll failed; if the connection was lost, an
    /// automatic reconnect is attempted (at most once per cooldown period).
    /// </summary>
    private async Task PollAndDistributeResults()
    {
        // Ticks that arrive after Stop or a failed reconnect do nothing until BCS5 is initialized
        // again.
        if (!IsBcs5Initialized)
            return;

        var timer = _pollingTimer;
        try
        {
            var (results, pollMessage) = await Task.Run(() => Bcs5Client.PollForResultsAsync());

            // Two distinct outcomes: null means the poll itself failed, while an empty array means
            // the call succeeded with nothing new.
            if (results == null)
            {
                // null == poll failed (either connection lost or result parse failure).
                // If the underlying connection is dead, auto-reconnect so polling can
                // resume without the user clicking "Continue" manually.
                if (!Bcs5Client.IsConnected)
                {
                    Log(pollMessage);

                    var now = DateTime.UtcNow;
                    var elapsed = now - _lastAutoReconnectAttemptUtc;
                    // Limits automatic Continue attempts to one per 30 s. Example: a failure 12 s
                    // after the last attempt shows "cooldown (18s)"; the Max(1, …) keeps the
                    // countdown from showing 0s while still inside the window.
                    if (elapsed < AutoReconnectCooldown)
                    {
                        // Cooldown state is visual-only: IsBcs5Initialized and
                        // IsBcs5Connected are left untouched so the Start/Reset/
                        // Reconnect/Stop button states don't flip every tick.
                        var remainingSec = Math.Max(1, (int)Math.Ceiling((AutoReconnectCooldown - elapsed).TotalSeconds));
                        StatusMessage = $"BCS5 connection lost - reconnect cooldown ({remainingSec}s)";
                        StatusColor = "Red";
                        return;
                    }
                    // Stamped before the attempt, so a reconnect that hangs or fails still starts
                    // the cooldown.
                    _lastAutoReconnectAttemptUtc = now;

                    StatusMessage = "BCS5 connection lost - attempting reconnect...";
                    StatusColor = "Orange";
                    var (reconnected, reconnectMessage) = await Task.Run(() => Bcs5Client.ContinueAsync());
                    Log($"Auto reconnect: {reconnectMessage}");

                    // Stop or Reset ran while the reconnect was awaited; the state they set stands.
                    if (_pollingTimer != timer)
                        return;

                    if (reconnected)
                    {
                        // Both flags are set true again so the buttons recover; the next tick
                        // resumes normal polling with no restart needed.
                        IsBcs5Connected = true;
                        IsBcs5Initialized = true;
                        StatusMessage = "Reconnected to BCS5";
                        StatusColor = "Green";
                        // Notify sections so Start/Reset/Reconnect/Stop buttons recover
                        foreach (var sec in Sections)
                        {
                            sec.NotifyBcs5StateChanged();
                        }
                        // Next tick will resume polling automatically.
                    }
                    else
                    {
                        // Only a failed reconnect tears down polling and state; the user must then
                        // Start again, since CanStartBcs5 needs IsBcs5Initialized false.
                        StopPolling();
                        IsBcs5Connected = false;
                        IsBcs5Initialized = false;
                        StatusMessage = "BCS5 connection lost";
                        StatusColor = "Red";
                        foreach (var sec in Sections)
                        {
                            sec.NotifyBcs5StateChanged();
                        }
                    }
                }
                else
                {
                    // Transient poll error - the next poll retries.
                    Log($"Polling failed: {pollMessage}");
                }
                return;
            }

            if (results.Length == 0)
            {
                Logger.Trace("Poll returned no new results");
                return;
            }

            Log($"Received {results.Length} result(s) from BCS5");

            // Route results to all loaded sections
            foreach (var section in Sections.Where(s => s.IsLoaded))
            {
                await section.ProcessPolledResults(results);
            }
        }
        catch (Exception ex)
        {
            Log($"Polling error: {ex.Message}");
            Logger.Error(ex, "Error in PollAndDistributeResults");
        }
    }
}
