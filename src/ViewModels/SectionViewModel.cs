/*
 * Manages one bridge section as it moves from VELRATO to BCS5 and back. TestConnection builds the
 * API communicator and validates the section. LoadData then fetches players, movement and hand
 * records, registers every loaded section's event as a BCS5 scoring group, and sends players,
 * movement and participations. Once the section is loaded, commands, a timer and the parent's
 * polling push results from BCS5 to VELRATO or pull them the other way. Shared key sets and a
 * signature map keep unchanged results from being resent and accepted erases from being repeated.
 * IsBusy keeps the commands from overlapping, and CanLoad and CanAct gate them on section and
 * parent BCS5 state.
 */
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;
using GardeVio.Api;
using GardeVio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GardeVio.ViewModels;

/// <summary>
/// Represents a single section's connection state and interactions.
/// Each section connects independently to VELRATO and uploads to BCS5.
/// </summary>
public partial class SectionViewModel : ObservableObject
{
    /// <summary>
    /// Writes exception details to NLog, while _parent.Log carries the short per-section messages.
    /// </summary>
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The owning view model supplies the API base URL, the event name, the BCS5 client, the list
    /// of all sections and the log sink, so this section reads and writes that shared state.
    /// </summary>
    private readonly MainViewModel _parent;
    /// <summary>
    /// Replaced on every TestConnection and disposed first. Every command that talks to VELRATO
    /// returns early while it is null.
    /// </summary>
    private TeldaLixApiCommunicator? _apiCommunicator;
    /// <summary>
    /// Cached VELRATO data for this section. LoadData and UpdatePlayersAndMovement overwrite it,
    /// and other sections read it through the public properties when they rebuild scoring groups.
    /// </summary>
    private List<VelratoPlayerData> _players = [];
    private VelratoMovementData? _movementData;
    private VelratoValidationResponse? _validationResponse;
    private List<VelratoHandRecord> _handRecords = [];
    /// <summary>
    /// The timer exists only while auto pull is on. The flag stops a new tick from starting a pull
    /// while the previous tick's pull is still awaiting.
    /// </summary>
    private DispatcherTimer? _pullPollingTimer;
    private bool _isPullPollInProgress;
    /// <summary>
    /// Keys have the form section_table_round_board; for example, section A, table 3, round 2,
    /// board 7 gives "A_3_2_7". A key sits in _submittedResults once VELRATO holds the result and
    /// in _erasedResults once its deletion was accepted. Every path that adds a key to one of these
    /// sets removes it from the other.
    /// </summary>
    internal readonly HashSet<string> _submittedResults = [];
    /// <summary>
    /// Maps each submitted key to the nine-field signature last sent or pulled, so a later result
    /// with an equal signature is skipped and a changed one is sent again.
    /// </summary>
    internal readonly Dictionary<string, string> _submittedResultSignatures = [];
    internal readonly HashSet<string> _erasedResults = [];

    /// <summary>
    /// Editing the ID or key raises CanTestConnection, so the Test Connection button re-evaluates
    /// as the user types.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTestConnection))]
    private string sectionId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTestConnection))]
    private string sectionKey = string.Empty;

    /// <summary>
    /// Raises OnIsValidatedChanged, which tells the parent to re-evaluate whether BCS5 can be
    /// started.
    /// </summary>
    [ObservableProperty]
    private bool isValidated;

    [ObservableProperty]
    private bool isLoaded;

    /// <summary>
    /// MarkAsLoaded sets this and ResetState clears it. Nothing else in this class reads it.
    /// </summary>
    [ObservableProperty]
    private bool isPolling;

    /// <summary>
    /// Mirrors whether _pullPollingTimer is running. StartPullPolling and StopPullPolling keep the
    /// two in step.
    /// </summary>
    [ObservableProperty]
    private bool isPullPolling;

    /// <summary>
    /// Each command checks this first and sets it for its whole run, so a second command, including
    /// one started by the pull timer, returns at once instead of overlapping.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string sectionLetter = string.Empty;

    [ObservableProperty]
    private string sectionName = string.Empty;

    [ObservableProperty]
    private string sectionInfo = string.Empty;

    /// <summary>
    /// Status text and colour are bound as plain strings. Colours used here are Gray, Orange, Green
    /// and Red.
    /// </summary>
    [ObservableProperty]
    private string statusText = "Not connected";

    [ObservableProperty]
    private string statusColor = "Gray";

    [ObservableProperty]
    private int playerCount;

    [ObservableProperty]
    private int tableCount;

    [ObservableProperty]
    private int roundCount;

    /// <summary>
    /// Usually set to the count of _submittedResults. ProcessPolledResults instead increments it by
    /// one per successful submit.
    /// </summary>
    [ObservableProperty]
    private int resultsSubmitted;

    /// <summary>
    /// Counts every polled result for this section, repeats included, and is cleared only by
    /// ResetState.
    /// </summary>
    [ObservableProperty]
    private int resultsReceived;

    /// <summary>Called when IsValidated changes to update parent CanStartBcs5.</summary>
    partial void OnIsValidatedChanged(bool value)
    {
        // Runs only when the value actually changes, so repeated successful validations do not
        // notify the parent again.
        _parent.NotifyCanStartBcs5Changed();
    }

    public SectionViewModel(MainViewModel parent)
    {
        // The parent must be non-null: CanLoad, CanAct and every command dereference it.
        _parent = parent;
    }

    /// <summary>Whether Test Connection can be clicked (needs Section ID and Key).</summary>
    public bool CanTestConnection => !string.IsNullOrWhiteSpace(SectionId) && !string.IsNullOrWhiteSpace(SectionKey);

    /// <summary>Whether Load can be clicked (needs validated + BCS5 initialized + not yet loaded).</summary>
    public bool CanLoad => IsValidated && _parent.IsBcs5Initialized && !IsLoaded;

    /// <summary>Whether action buttons can be clicked (needs loaded + BCS5 initialized).</summary>
    public bool CanAct => IsLoaded && _parent.IsBcs5Initialized;

    // ================================================================
    //  COMMANDS
    // ================================================================

    [RelayCommand]
    private async Task TestConnection()
    {
        // Nothing else stops a second click from starting a parallel validation while the first is
        // awaiting.
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            StatusText = "Testing...";
            StatusColor = "Orange";

            // The key is trimmed and upper-cased and the ID only trimmed. For example, " ab12 " is
            // sent as "AB12".
            var config = new VelratoSectionConfiguration
            {
                SectionId = SectionId.Trim(),
                SectionKey = SectionKey.Trim().ToUpper(),
                ApiBaseUrl = _parent.ApiBaseUrl
            };

            // Disposing the previous communicator before replacing it means each section holds at
            // most one.
            _apiCommunicator?.Dispose();
            _apiCommunicator = new TeldaLixApiCommunicator(config, null);

            _validationResponse = await _apiCommunicator.ValidateConnectionAsync();

            // A null response is the failure signal. The communicator's Errors list then holds the
            // reasons, and the text falls back to "Unknown error" when it is empty.
            if (_validationResponse != null)
            {
                IsValidated = true;
                SectionLetter = _validationResponse.SectionLetter;
                // This overwrites the parent's shared event name. Sections without their own
                // validation response fall back to it when they are grouped into scoring groups
                // and numbered.
                _parent.EventName = _validationResponse.EventName;
                SectionName = $"{_parent.EventName}: Section {_validationResponse.SectionLetter}";
                SectionInfo = $"{_validationResponse.Date} | {_apiCommunicator.LastMessage}";

                // Validation succeeds in any section state. Only the "entry" state, compared
                // case-insensitively, turns the status green; any other state is shown in orange.
                var entryPeriod = _validationResponse.SectionState.Equals("entry", StringComparison.OrdinalIgnoreCase);
                StatusText = $"✓ {SectionName} — {_apiCommunicator.LastMessage}";
                StatusColor = entryPeriod ? "Green" : "Orange";
                _parent.Log($"[{SectionLetter}] Validated: {_parent.EventName} — {_apiCommunicator.LastMessage}");
            }
            else
            {
                // Clearing the letter and name keeps stale values from an earlier successful
                // validation from labelling a section that now fails.
                IsValidated = false;
                SectionLetter = string.Empty;
                SectionName = string.Empty;
                SectionInfo = string.Empty;

                var errors = _apiCommunicator.Errors.Any()
                    ? string.Join("; ", _apiCommunicator.Errors)
                    : "Unknown error";
                StatusText = "✗ Failed";
                StatusColor = "Red";
                _parent.Log($"Section {SectionId} validation failed: {errors}");
            }
        }
        catch (Exception ex)
        {
            // An exception clears validation but keeps the previous letter and name.
            IsValidated = false;
            StatusText = "✗ Error";
            StatusColor = "Red";
            _parent.Log($"Section {SectionId} error: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
            // CanLoad depends on IsValidated but has no generated notification, so it is raised
            // here by hand after each attempt.
            OnPropertyChanged(nameof(CanLoad));
        }
    }

    /// <summary>
    /// Runs once per section while it is not loaded. It keeps a fixed order: fetch from VELRATO,
    /// register scoring groups, send players, then movement, then participations. It marks the
    /// section loaded only when players and movement both succeed.
    /// </summary>
    [RelayCommand]
    private async Task LoadData()
    {
        // The guards repeat CanLoad except for !IsLoaded, so a loaded section can still be
        // reloaded if the command is invoked directly.
        if (IsBusy || _apiCommunicator == null || !IsValidated || !_parent.IsBcs5Initialized)
            return;

        IsBusy = true;
        try
        {
            StatusText = "Loading...";
            StatusColor = "Orange";

            // Step 1: Fetch players from VELRATO
            _parent.Log($"[{SectionLetter}] Fetching players...");
            // The cached list is replaced before the empty check, so an empty reply leaves
            // _players empty and the section unloaded.
            _players = await _apiCommunicator.GetPlayersAsync();

            if (!_players.Any())
            {
                StatusText = "No players";
                StatusColor = "Red";
                _parent.Log($"[{SectionLetter}] No players returned");
                return;
            }
            PlayerCount = _players.Count;

            // Step 2: Fetch movement from VELRATO
            _parent.Log($"[{SectionLetter}] Fetching movement...");
            _movementData = await _apiCommunicator.GetMovementAsync();

            // Movement must have at least one round, because TableCount below takes the Max over
            // rounds and Max throws on an empty sequence.
            if (_movementData == null || !_movementData.Rounds.Any())
            {
                StatusText = "No movement";
                StatusColor = "Red";
                _parent.Log($"[{SectionLetter}] No movement data returned");
                return;
            }
            RoundCount = _movementData.Rounds.Count;
            // TableCount is the largest table count in any round. For example, rounds with 5, 6
            // and 6 tables give 6.
            TableCount = _movementData.Rounds.Max(r => r.Tables.Count);

            // Step 3: Fetch hand records from VELRATO
            _parent.Log($"[{SectionLetter}] Fetching hand records...");
            // Hand records are only cached here. UpdateHandRecords is what sends them to BCS5.
            _handRecords = await _apiCommunicator.GetHandRecordsAsync();
            if (_handRecords.Any())
            {
                _parent.Log($"[{SectionLetter}] {_handRecords.Count} hand record(s) loaded");
            }
            else
            {
                _parent.Log($"[{SectionLetter}] No hand records available");
            }

            _parent.Log($"[{SectionLetter}] Loaded: {PlayerCount} players, {RoundCount} rounds, {TableCount} tables");

            // Step 4: Transform and send to BCS5
            var sessionGuid = _parent.Bcs5Client.SessionGuid;
            // The group number is this event's 1-based position among the events of all loaded
            // sections plus this one.
            var scoringGroupNumber = GetScoringGroupNumber();

            // sectionUpdate feeds the movement step and playerData the player step below.
            var (sectionUpdate, playerData) = DataTransformer.BuildSectionUpdateDto(
                _players,
                _movementData,
                sessionGuid,
                SectionLetter,
                scoringGroupNumber);

            // Step 5: Register section with BCS5 scoring group
            // Collect ALL loaded sections from ALL events to preserve their data
            _parent.Log($"[{SectionLetter}] Registering new section with BCS5 scoring group...");
            // This section is included before it is marked loaded. Sections without movement data
            // are left out because their DTOs cannot be built.
            var allLoadedSections = _parent.Sections
                .Where(s => (s.IsLoaded || s == this) && s.MovementData != null)
                .ToList();
            // Grouping is case-insensitive on the event name. GroupBy keeps the order of first
            // appearance, which is the numbering GetScoringGroupNumber also uses.
            var sectionsByEvent = allLoadedSections
                .GroupBy(s => s.ValidationResponse?.EventName ?? _parent.EventName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var allScoringGroups = new List<ScoringGroupDTO>();
            int groupNumber = 0;
            foreach (var eventGroup in sectionsByEvent)
            {
                groupNumber++;
                var sections = new List<SectionDTO>();
                // Defaults to 10 and becomes 40 if any section in the event is a teams game with
                // matchpoint scoring.
                int scoringMethod = 10;

                foreach (var s in eventGroup)
                {
                    // Re-generate SectionUpdateDTO for each section using its own movement data
                    var (sUpdate, _) = DataTransformer.BuildSectionUpdateDto(
                        s.Players,
                        s.MovementData!,
                        sessionGuid,
                        s.SectionLetter,
                        1);

                    var section = SectionDTO.CreateFromSectionUpdateDTO(sUpdate);
                    section.ScoringGroupNumber = groupNumber;
                    sections.Add(section);

                    // Missing game type or scoring method count as PAIRS and MATCHPOINTS. So a
                    // teams section with no scoring method set already switches the whole group to
                    // 40.
                    var sGameType = s.MovementData!.GameType?.ToUpper() ?? "PAIRS";
                    var sScoringMethodVelrato = s.MovementData!.ScoringMethod?.ToUpper() ?? "MATCHPOINTS";
                    var sBcs5GameType = sGameType == "TEAMS" ? 30 : 10;
                    // Pairs sections always give 10. Teams give 40 only with MATCHPOINTS, so a
                    // teams section with another method leaves the group's value unchanged.
                    var sMatchMethod = sBcs5GameType == 30 && sScoringMethodVelrato == "MATCHPOINTS" ? 40 : 10;
                    if (sMatchMethod == 40)
                        scoringMethod = 40;
                }

                allScoringGroups.Add(new ScoringGroupDTO
                {
                    SessionGuid = sessionGuid,
                    ScoringGroupNumber = groupNumber,
                    Name = eventGroup.Key,
                    Sections = sections.ToArray(),
                    ScoringMethod = scoringMethod
                });
            }

            // BCS5 calls run on a thread-pool thread via Task.Run. When the command starts on the
            // UI thread, the code after each await returns to it to update bound properties.
            var (sgSuccess, sgMessage) = await Task.Run(() => _parent.Bcs5Client.UpdateScoringGroupsAsync(allScoringGroups));
            _parent.Log($"[{SectionLetter}] {sgMessage}");
            // A failed registration stops the load before any player, movement or participation
            // data is sent.
            if (!sgSuccess)
            {
                StatusText = $"✗ {SectionName} — Failed to register section";
                StatusColor = "Red";
                return;
            }

            // Step 6: Send player data (must happen before movement for name resolution)
            _parent.Log($"[{SectionLetter}] Sending player data to BCS5...");
            var (pSuccess, pMessage) = await Task.Run(() => _parent.Bcs5Client.UpdatePlayerDataAsync(playerData));
            _parent.Log($"[{SectionLetter}] {pMessage}");

            // Step 7: Send movement after player data
            _parent.Log($"[{SectionLetter}] Sending movement to BCS5...");
            var (mSuccess, mMessage) = await Task.Run(() => _parent.Bcs5Client.UpdateMovementAsync(sectionUpdate));
            _parent.Log($"[{SectionLetter}] {mMessage}");

            // Step 8: Send participations
            var participations = DataTransformer.BuildParticipations(_players, _movementData, sessionGuid, SectionLetter);
            _parent.Log($"[{SectionLetter}] Sending participations to BCS5...");
            // The participation result is only logged. It does not affect whether the section
            // counts as loaded.
            var (_, partMessage) = await Task.Run(() => _parent.Bcs5Client.UpdateParticipationsAsync(participations));
            _parent.Log($"[{SectionLetter}] {partMessage}");

            // Both players and movement must succeed. If either fails, the section stays unloaded
            // and can be loaded again, which re-registers all scoring groups.
            if (pSuccess && mSuccess)
            {
                IsLoaded = true;
                StatusText = $"✓ {SectionName} — Active";
                StatusColor = "Green";
                _parent.Log($"[{SectionLetter}] Section loaded into BCS5");

                // Update parent counters
                var loadedLetters = _parent.Sections
                    .Where(s => s.IsLoaded)
                    .Select(s => s.SectionLetter)
                    .ToList();
                var lettersText = string.Join(", ", loadedLetters);
                _parent.StatusMessage = $"Running  {loadedLetters.Count} section(s): {lettersText}";
                _parent.StatusColor = "Green";
            }
            else
            {
                StatusText = $"✗ {SectionName} — Partial fail";
                StatusColor = "Orange";
            }
        }
        catch (Exception ex)
        {
            StatusText = "✗ Load error";
            StatusColor = "Red";
            _parent.Log($"[{SectionLetter}] Load error: {ex.Message}");
            Logger.Error(ex, $"Error loading section {SectionLetter}");
        }
        finally
        {
            // Loading changes IsLoaded, on which both computed properties depend, so both are
            // raised.
            IsBusy = false;
            OnPropertyChanged(nameof(CanLoad));
            OnPropertyChanged(nameof(CanAct));
        }
    }

    /// <summary>
    /// Re-sends every result BCS5 holds for this section, not just new ones. Sendable results go in
    /// one batch and deletions one at a time. The local key sets are updated only for what VELRATO
    /// confirms.
    /// </summary>
    [RelayCommand]
    private async Task PushAllResults()
    {
        if (IsBusy || _apiCommunicator == null || !CanAct)
            return;

        IsBusy = true;
        try
        {
            // Poll all results from BCS5 and re-push to VELRATO
            _parent.Log($"[{SectionLetter}] Fetching all results from BCS5...");

            // PollAllResultsAsync returns the complete result set. ProcessPolledResults is instead
            // handed only the results from each poll.
            var (bcs5Results, message) = await Task.Run(() => _parent.Bcs5Client.PollAllResultsAsync());

            if (bcs5Results == null || bcs5Results.Length == 0)
            {
                _parent.Log($"[{SectionLetter}] {message}");
                return;
            }

            // Section letters are compared exactly, so results for other sections of the same
            // session are ignored.
            var sectionResults = bcs5Results
                .Where(r => r.SectionLetters == SectionLetter)
                .ToArray();

            if (sectionResults.Length == 0)
            {
                _parent.Log($"[{SectionLetter}] No results for this section");
                return;
            }

            var submissions = new List<VelratoResultSubmission>();
            var erasedSubmissions = new List<VelratoErasedResultSubmission>();
            // Counts results whose level is not supported for the API. They are neither sent nor
            // marked.
            var skippedInvalid = 0;
            foreach (var result in sectionResults)
            {
                if (result.IsDeleted)
                {
                    // A deleted result always goes to the erase list, even when its level is
                    // unsupported, and it is forgotten locally at once. The erase is recorded as
                    // accepted only after VELRATO confirms it, further down.
                    var submittedKey = $"{result.SectionLetters}_{result.TableNumber}_{result.RoundNumber}_{result.BoardNumber}";
                    _submittedResults.Remove(submittedKey);
                    _submittedResultSignatures.Remove(submittedKey);
                    // Deleted results may carry zero pair numbers, so the pairs are filled in from
                    // the movement when possible.
                    var (erasedNsPair, erasedEwPair) = ResolveResultPairs(result);
                    erasedSubmissions.Add(new VelratoErasedResultSubmission
                    {
                        Round = result.RoundNumber,
                        Table = result.TableNumber,
                        Board = result.BoardNumber,
                        NsPair = erasedNsPair,
                        EwPair = erasedEwPair
                    });
                }
                else if (!DataTransformer.IsResultLevelSupportedForApi(result.Level))
                {
                    skippedInvalid++;
                }
                else
                {
                    submissions.Add(DataTransformer.ConvertResultToSubmission(result));
                }
            }

            // With nothing to send, the method returns before any VELRATO call, and the counters
            // stay as they were.
            if (submissions.Count == 0 && erasedSubmissions.Count == 0)
            {
                _parent.Log($"[{SectionLetter}] No valid results to push ({skippedInvalid} skipped)");
                return;
            }

            var accepted = 0;
            var erasedAccepted = 0;
            var erasedFailed = 0;

            if (submissions.Count > 0)
            {
                _parent.Log($"[{SectionLetter}] Submitting batch of {submissions.Count} result(s)...");
                var response = await _apiCommunicator.SubmitResultsAsync(submissions);

                if (response != null)
                {
                    accepted = response.Accepted;

                    // Sendable results are marked submitted only when VELRATO accepted all that
                    // were sent; the response does not say which were rejected. This loop must
                    // skip the same results the building loop skipped, so both use the same two
                    // conditions.
                    foreach (var result in sectionResults)
                    {
                        // The accepted test is all-or-nothing. If 10 results are sent and 9
                        // accepted, none is marked and all stay eligible for the next push or
                        // poll.
                        if (accepted < submissions.Count || result.IsDeleted || !DataTransformer.IsResultLevelSupportedForApi(result.Level))
                            continue;

                        var key = $"{result.SectionLetters}_{result.TableNumber}_{result.RoundNumber}_{result.BoardNumber}";
                        var submission = DataTransformer.ConvertResultToSubmission(result);
                        _submittedResults.Add(key);
                        // The signature is rebuilt from a fresh conversion. It matches what was
                        // sent as long as ConvertResultToSubmission gives the same output for the
                        // same result.
                        _submittedResultSignatures[key] = BuildSubmissionSignature(submission);
                        // A board that was re-entered after being erased stops counting as erased,
                        // so a new deletion of it is reported again.
                        _erasedResults.Remove(key);
                    }

                    ResultsSubmitted = _submittedResults.Count;
                }
                else
                {
                    var errors = string.Join("; ", _apiCommunicator.Errors);
                    _parent.Log($"[{SectionLetter}] Batch submission failed: {errors}");
                }
            }

            if (erasedSubmissions.Count > 0)
            {
                _parent.Log($"[{SectionLetter}] Submitting {erasedSubmissions.Count} erased result(s)...");
                foreach (var erased in erasedSubmissions)
                {
                    // Erases are sent one by one, so a failed erase does not stop the rest. Only
                    // confirmed ones are recorded.
                    var eraseConfirmed = await _apiCommunicator.SubmitErasedResultAsync(erased);
                    // SectionLetter equals result.SectionLetters here because of the filter above,
                    // so these keys match the ones built from results.
                    var key = $"{SectionLetter}_{erased.Table}_{erased.Round}_{erased.Board}";

                    if (eraseConfirmed)
                    {
                        erasedAccepted++;
                        _erasedResults.Add(key);
                        _submittedResults.Remove(key);
                        _submittedResultSignatures.Remove(key);
                    }
                    else
                    {
                        erasedFailed++;
                    }
                }

                ResultsSubmitted = _submittedResults.Count;
            }

            _parent.Log($"[{SectionLetter}] Push: {accepted} accepted, {erasedAccepted} erased, {skippedInvalid} skipped" +
                (erasedFailed > 0 ? $", {erasedFailed} erase failed" : string.Empty));
        }
        catch (Exception ex)
        {
            _parent.Log($"[{SectionLetter}] Push error: {ex.Message}");
            Logger.Error(ex, $"Error pushing results for section {SectionLetter}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Pulls results from VELRATO into BCS5. It is run both by the command and by each pull-timer
    /// tick.
    /// </summary>
    [RelayCommand]
    private async Task PullResults()
    {
        if (IsBusy || _apiCommunicator == null || !CanAct)
            return;

        IsBusy = true;
        try
        {
            _parent.Log($"[{SectionLetter}] Fetching results from VELRATO...");

            // The communicator's Errors list tells failure apart from an empty result set, because
            // both can return an empty collection.
            var velratoResults = await _apiCommunicator.GetResultsAsync();

            // A clean call restores the normal status, which also clears an earlier warning shown
            // by a failed pull.
            if (!_apiCommunicator.Errors.Any())
            {
                StatusText = IsLoaded ? $"✓ {SectionName} — Active" : $"✓ {SectionName} — Ready";
                StatusColor = "Green";
            }

            if (!velratoResults.Any())
            {
                if (_apiCommunicator.Errors.Any())
                {
                    var errorText = string.Join("; ", _apiCommunicator.Errors);
                    StatusText = $"⚠ {SectionName} — {errorText}";
                    StatusColor = "Orange";
                }

                _parent.Log(_apiCommunicator.Errors.Any()
                    ? $"[{SectionLetter}] Failed: {string.Join("; ", _apiCommunicator.Errors)}"
                    : $"[{SectionLetter}] No results on VELRATO");
                return;
            }

            _parent.Log($"[{SectionLetter}] Retrieved {velratoResults.Count} result(s) — converting...");

            // Get the current session GUID from BCS5 for correct section matching
            var sessionGuid = _parent.Bcs5Client.SessionGuid;

            // Convert to BCS5 ResultDTO format
            var resultDtos = velratoResults
                .Select(r => DataTransformer.ConvertRetrievedResultToDto(r, sessionGuid, SectionLetter))
                .ToArray();

            _parent.Log($"[{SectionLetter}] Sending {resultDtos.Length} result(s) to BCS5...");

            var (success, message) = await Task.Run(() => _parent.Bcs5Client.SendResultsAsync(resultDtos));
            _parent.Log($"[{SectionLetter}] {message}");

            // Keys are recorded only when BCS5 accepts the whole send. A failed send leaves the
            // sets unchanged, so the next poll treats these results as unknown.
            if (success)
            {
                // Pulled results are stored with their signatures so that, when BCS5 later reports
                // the same results, they are not pushed back to VELRATO again.
                foreach (var velratoResult in velratoResults)
                {
                    // The key is built from this section's letter and the VELRATO table, round and
                    // board, the same form ProcessPolledResults builds from BCS5 results.
                    var key = $"{SectionLetter}_{velratoResult.Table}_{velratoResult.Round}_{velratoResult.Board}";
                    _submittedResults.Add(key);
                    // An earlier erase mark is cleared, so a later deletion of a board pulled here
                    // is reported again.
                    _erasedResults.Remove(key);
                    _submittedResultSignatures[key] = BuildRetrievedSignature(velratoResult);
                }

                ResultsSubmitted = _submittedResults.Count;
            }
        }
        catch (Exception ex)
        {
            _parent.Log($"[{SectionLetter}] Pull error: {ex.Message}");
            Logger.Error(ex, $"Error pulling results for section {SectionLetter}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Starting does nothing unless the section can act, so the toggle stays off for a section that
    /// is not loaded.
    /// </summary>
    [RelayCommand]
    private void TogglePullPolling()
    {
        if (IsPullPolling)
        {
            StopPullPolling();
        }
        else
        {
            StartPullPolling();
        }
    }

    private void StartPullPolling()
    {
        // The timer check makes a second start a no-op, so two timers never run for one section.
        if (!CanAct || _pullPollingTimer != null)
            return;

        _isPullPollInProgress = false;
        // A DispatcherTimer raises Tick on the dispatcher thread, so the pull runs on the same
        // thread as the commands and their IsBusy checks.
        _pullPollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _pullPollingTimer.Tick += OnPullPollingTimerTick;
        _pullPollingTimer.Start();
        IsPullPolling = true;
        _parent.Log($"[{SectionLetter}] Auto pull-results started (every 15s)");
    }

    private void StopPullPolling()
    {
        // The two checks are separate so that a timer and a flag that have got out of step are
        // each reset. Calling this when already stopped does nothing.
        if (_pullPollingTimer == null && !IsPullPolling)
            return;

        if (_pullPollingTimer != null)
        {
            _pullPollingTimer.Stop();
            // The handler is detached before the timer is dropped, so the discarded timer no
            // longer calls back into this section.
            _pullPollingTimer.Tick -= OnPullPollingTimerTick;
            _pullPollingTimer = null;
        }

        if (IsPullPolling)
        {
            IsPullPolling = false;
            _parent.Log($"[{SectionLetter}] Auto pull-results stopped");
        }
    }

    /// <summary>
    /// The handler must be async void to match the event signature. Its own try/catch therefore
    /// logs every failure, because an exception leaving an async void handler is not observed by
    /// any caller.
    /// </summary>
    private async void OnPullPollingTimerTick(object? sender, EventArgs e)
    {
        if (_isPullPollInProgress)
            return;

        _isPullPollInProgress = true;
        try
        {
            // When the section stops being able to act, for example after a reset, the next tick
            // switches auto pull off instead of pulling.
            if (!CanAct)
            {
                StopPullPolling();
                return;
            }

            // If a manual command already holds IsBusy, PullResults returns at once and this tick
            // does nothing.
            await PullResults();
        }
        catch (Exception ex)
        {
            _parent.Log($"[{SectionLetter}] Auto pull error: {ex.Message}");
            Logger.Error(ex, $"Error in auto pull for section {SectionLetter}");
        }
        finally
        {
            _isPullPollInProgress = false;
        }
    }

    /// <summary>
    /// Refetches players and movement, logs what changed and always resends players, participations
    /// and movement to BCS5. It does not re-register scoring groups.
    /// </summary>
    [RelayCommand]
    private async Task UpdatePlayersAndMovement()
    {
        if (IsBusy || _apiCommunicator == null || !CanAct)
            return;

        IsBusy = true;
        try
        {
            _parent.Log($"[{SectionLetter}] Refetching players and movement...");

            // Fetch players from VELRATO
            var players = await _apiCommunicator.GetPlayersAsync();
            if (!players.Any())
            {
                _parent.Log($"[{SectionLetter}] No players returned");
                return;
            }

            // Fetch movement from VELRATO
            var movementData = await _apiCommunicator.GetMovementAsync();
            if (movementData == null || !movementData.Rounds.Any())
            {
                _parent.Log($"[{SectionLetter}] No movement data returned");
                return;
            }

            // Diff players
            var oldPlayersById = _players.ToDictionary(p => p.Id);
            var newPlayersById = players.ToDictionary(p => p.Id);

            var added = players.Where(p => !oldPlayersById.ContainsKey(p.Id)).ToList();
            var removed = _players.Where(p => !newPlayersById.ContainsKey(p.Id)).ToList();
            // A player counts as changed when the first name, last name, pair number or seat
            // differs. Other fields are not compared.
            var changed = players.Where(p =>
                oldPlayersById.TryGetValue(p.Id, out var old) &&
                (old.FirstName != p.FirstName || old.LastName != p.LastName ||
                 old.PairNumber != p.PairNumber || old.Seat != p.Seat)).ToList();

            foreach (var p in added)
                _parent.Log($"  [{SectionLetter}] + Player: {p.FirstName} {p.LastName} (pair {p.PairNumber})");
            foreach (var p in removed)
                _parent.Log($"  [{SectionLetter}] - Player: {p.FirstName} {p.LastName}");
            foreach (var p in changed)
            {
                var old = oldPlayersById[p.Id];
                var diffs = new List<string>();
                if (old.FirstName != p.FirstName || old.LastName != p.LastName)
                    diffs.Add($"name: {old.FirstName} {old.LastName} → {p.FirstName} {p.LastName}");
                if (old.PairNumber != p.PairNumber)
                    diffs.Add($"pair: {old.PairNumber} → {p.PairNumber}");
                if (old.Seat != p.Seat)
                    diffs.Add($"seat: {old.Seat} → {p.Seat}");
                _parent.Log($"  [{SectionLetter}] ~ Player: {p.FirstName} {p.LastName} — {string.Join(", ", diffs)}");
            }

            // Diff movement
            var movementChanged = CheckMovementChanged(movementData);
            // Movement changes are only logged. The movement is resent below whether or not it
            // changed.
            if (movementChanged)
            {
                _parent.Log($"  [{SectionLetter}] Movement updated:");
                foreach (var round in movementData.Rounds.OrderBy(r => r.RoundNumber))
                {
                    foreach (var table in round.Tables.OrderBy(t => t.TableNumber))
                    {
                        _parent.Log($"  [{SectionLetter}] Round {round.RoundNumber} - Table {table.TableNumber} - {table.NorthSouthPair} vs {table.EastWestPair} - {string.Join(",", table.Boards)}");
                    }
                }
            }

            if (added.Count == 0 && removed.Count == 0 && changed.Count == 0 && !movementChanged)
                _parent.Log($"  [{SectionLetter}] No changes detected — resending to ensure BCS5 is in sync");

            // Update cached data
            _players = players;
            _movementData = movementData;
            PlayerCount = _players.Count;
            RoundCount = _movementData.Rounds.Count;
            TableCount = _movementData.Rounds.Max(r => r.Tables.Count);

            // Resend to BCS5
            var sessionGuid = _parent.Bcs5Client.SessionGuid;
            var (sectionUpdate, playerData) = DataTransformer.BuildSectionUpdateDto(
                _players,
                _movementData,
                sessionGuid,
                SectionLetter,
                GetScoringGroupNumber());

            bool allSuccess = true;

            // The order here is players, participations, then movement, and any failure is
            // recorded without stopping the remaining sends.
            _parent.Log($"[{SectionLetter}] Sending player data...");
            var (pSuccess, pMessage) = await Task.Run(() => _parent.Bcs5Client.UpdatePlayerDataAsync(playerData));
            _parent.Log($"[{SectionLetter}] {pMessage}");
            if (!pSuccess) allSuccess = false;

            // Send updated participations
            var participations = DataTransformer.BuildParticipations(_players, _movementData, sessionGuid, SectionLetter);
            _parent.Log($"[{SectionLetter}] Sending participations...");
            var (partSuccess, partMessage) = await Task.Run(() => _parent.Bcs5Client.UpdateParticipationsAsync(participations));
            _parent.Log($"[{SectionLetter}] {partMessage}");
            if (!partSuccess) allSuccess = false;

            _parent.Log($"[{SectionLetter}] Sending movement ({sectionUpdate.Tables.Length} tables)...");
            foreach (var table in sectionUpdate.Tables)
            {
                _parent.Log($"  [{SectionLetter}] Table {table.TableNumber}: {table.Rounds.Length} rounds — {string.Join(", ", table.Rounds.OrderBy(r => r.RoundNumber).Select(r => $"R{r.RoundNumber}: {r.PairNS}v{r.PairEW} [{r.LowBoardNumber}-{r.HighBoardNumber}]"))}");
            }
            var (sSuccess, sMessage) = await Task.Run(() => _parent.Bcs5Client.UpdateMovementAsync(sectionUpdate));
            _parent.Log($"[{SectionLetter}] {sMessage}");
            if (!sSuccess) allSuccess = false;

            _parent.Log($"[{SectionLetter}] Update {(allSuccess ? "complete" : "partially failed")}");
        }
        catch (Exception ex)
        {
            _parent.Log($"[{SectionLetter}] Update error: {ex.Message}");
            Logger.Error(ex, $"Error updating section {SectionLetter}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UpdateHandRecords()
    {
        if (IsBusy || _apiCommunicator == null || !CanAct)
            return;

        IsBusy = true;
        try
        {
            _parent.Log($"[{SectionLetter}] Refetching hand records...");

            // The cache is overwritten before the empty check, so an empty reply clears any hand
            // records cached earlier.
            _handRecords = await _apiCommunicator.GetHandRecordsAsync();

            if (!_handRecords.Any())
            {
                _parent.Log($"[{SectionLetter}] No hand records returned");
                return;
            }

            var sessionGuid = _parent.Bcs5Client.SessionGuid;
            // Hand records carry this section's letter and its scoring-group number, so they are
            // attached to the matching group in BCS5.
            var recordDtos = DataTransformer.BuildHandrecordDtos(_handRecords, sessionGuid, SectionLetter, GetScoringGroupNumber());

            _parent.Log($"[{SectionLetter}] Sending {recordDtos.Length} hand record(s) to BCS5...");
            var (success, message) = await Task.Run(() => _parent.Bcs5Client.UpdateHandrecordsAsync(recordDtos));
            _parent.Log($"[{SectionLetter}] {message}");

            if (success)
                _parent.Log($"[{SectionLetter}] Hand records update complete");
        }
        catch (Exception ex)
        {
            _parent.Log($"[{SectionLetter}] Hand records update error: {ex.Message}");
            Logger.Error(ex, $"Error updating hand records for section {SectionLetter}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ================================================================
    //  POLLING RESULTS
    // ================================================================

    /// <summary>
    /// Process results polled from BCS5 for this section.
    /// Pushes entered results back to VELRATO.
    /// </summary>
    internal async Task ProcessPolledResults(ResultDTO[] results)
    {
        // Results that arrive before the section is loaded are dropped, not queued.
        if (_apiCommunicator == null || !IsLoaded)
            return;

        var sectionResults = results.Where(r => r.SectionLetters == SectionLetter).ToArray();

        if (sectionResults.Length == 0)
            return;

        ResultsReceived += sectionResults.Length;
        _parent.Log($"[{SectionLetter}] Received {sectionResults.Length} result(s)");

        foreach (var result in sectionResults)
        {
            var key = $"{result.SectionLetters}_{result.TableNumber}_{result.RoundNumber}_{result.BoardNumber}";

            var resultInfo = result.IsDeleted
                ? $"DELETED Table {result.TableNumber}, Round {result.RoundNumber}, Board {result.BoardNumber}"
                : $"Table {result.TableNumber}, Round {result.RoundNumber}, Board {result.BoardNumber} " +
                  $"NS {result.PairNorthSouth} vs EW {result.PairEastWest}";

            _parent.Log($"  [{SectionLetter}] {resultInfo}");

            if (result.IsDeleted)
            {
                // A deletion that VELRATO has already accepted is polled again on later cycles; this
                // check keeps it from being reported a second time. A failed erase is not added to
                // the set, so it is retried on the next poll.
                if (_erasedResults.Contains(key))
                    continue;

                // The key is forgotten before the erase is sent, so even a failed erase leaves the
                // board as unsubmitted.
                _submittedResults.Remove(key);
                _submittedResultSignatures.Remove(key);
                var (erasedNsPair, erasedEwPair) = ResolveResultPairs(result);
                var erasedSubmission = new VelratoErasedResultSubmission
                {
                    Round = result.RoundNumber,
                    Table = result.TableNumber,
                    Board = result.BoardNumber,
                    NsPair = erasedNsPair,
                    EwPair = erasedEwPair
                };

                var accepted = await _apiCommunicator.SubmitErasedResultAsync(erasedSubmission);
                if (accepted)
                {
                    _erasedResults.Add(key);
                    ResultsSubmitted = _submittedResults.Count;
                    _parent.Log($"  [{SectionLetter}] Marked erased");
                }
                else
                {
                    var errors = string.Join("; ", _apiCommunicator.Errors);
                    _parent.Log($"  [{SectionLetter}] Erase failed: {errors}");
                }

                continue;
            }

            // Results whose level the API does not support are skipped silently. PushAllResults
            // counts them instead.
            if (!DataTransformer.IsResultLevelSupportedForApi(result.Level))
                continue;

            // Push non-deleted result to VELRATO
            var submission = DataTransformer.ConvertResultToSubmission(result);
            var signature = BuildSubmissionSignature(submission);

            // An identical signature means VELRATO already holds exactly this result, so it is
            // skipped. A result that is corrected at the table gets a new signature and is sent
            // again under the same key.
            if (_submittedResultSignatures.TryGetValue(key, out var previousSignature) && previousSignature == signature)
                continue;

            var success = await _apiCommunicator.SubmitResultAsync(submission);

            if (success)
            {
                _erasedResults.Remove(key);
                _submittedResults.Add(key);
                _submittedResultSignatures[key] = signature;
                // A resubmitted key adds one more here even though the set size does not change,
                // so this counter can exceed the set's count until the next recount.
                ResultsSubmitted++;
                _parent.Log($"  [{SectionLetter}] Submitted: {submission.Contract} by {submission.Declarer}");
            }
            else
            {
                var errors = string.Join("; ", _apiCommunicator.Errors);
                _parent.Log($"  [{SectionLetter}] Submit failed: {errors}");
            }
        }
    }

    // ================================================================
    //  HELPERS
    // ================================================================

    /// <summary>
    /// Resets state so sections are no longer considered loaded/polling.
    /// Called when a new event (BCS5 session) starts, as data must be re-sent.
    /// </summary>
    internal void ResetState()
    {
        // Cached players, movement, hand records, validation and the communicator are kept, so the
        // section can be loaded into the new session without revalidating.
        StopPullPolling();
        IsLoaded = false;
        IsPolling = false;
        // Clearing the tracking means every result will be pushed again and every deletion
        // reported again in the new session.
        _submittedResults.Clear();
        _submittedResultSignatures.Clear();
        _erasedResults.Clear();
        ResultsSubmitted = 0;
        ResultsReceived = 0;
        StatusText = IsValidated ? $"✓ {SectionName} — Ready" : "Not connected";
        StatusColor = IsValidated ? "Green" : "Gray";
        OnPropertyChanged(nameof(CanLoad));
        OnPropertyChanged(nameof(CanAct));
    }

    /// <summary>
    /// Disposes resources held by this section.
    /// </summary>
    internal void Dispose()
    {
        // The section stays usable after this only if TestConnection is run again to create a new
        // communicator.
        StopPullPolling();
        _apiCommunicator?.Dispose();
    }

    // ================================================================
    //  PRESERVE / RESTORE (for multi-event isolation)
    // ================================================================

    /// <summary>Players from the validated event.</summary>
    public List<VelratoPlayerData> Players => _players;

    /// <summary>Movement data from the validated event.</summary>
    public VelratoMovementData? MovementData => _movementData;

    /// <summary>Validation response from the VELRATO API.</summary>
    public VelratoValidationResponse? ValidationResponse => _validationResponse;

    /// <summary>Hand records from the event.</summary>
    public List<VelratoHandRecord> HandRecords => _handRecords;

    /// <summary>Current API communicator.</summary>
    public TeldaLixApiCommunicator? ApiCommunicator => _apiCommunicator;

    /// <summary>
    /// Computes the 1-based scoring group number for this section's event.
    /// Events are numbered in the order their sections first appear across all loaded sections.
    /// </summary>
    internal int GetScoringGroupNumber()
    {
        // The fallback to the parent's event name covers sections that were never validated
        // themselves. For example, loaded events "Spring", "spring" and "Summer" reduce to
        // "Spring" and "Summer", so a "Summer" section gets group 2.
        var myEvent = _validationResponse?.EventName ?? _parent.EventName;
        var eventNames = _parent.Sections
            .Where(s => s.IsLoaded || s == this)
            .Select(s => s.ValidationResponse?.EventName ?? _parent.EventName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        int idx = eventNames.FindIndex(e => string.Equals(e, myEvent, StringComparison.OrdinalIgnoreCase));
        // This section is always in the list, so the fallback to group 1 applies only if its event
        // name cannot be matched.
        return idx < 0 ? 1 : idx + 1;
    }

    /// <summary>Notifies UI bindings that BCS5 state changed.</summary>
    public void NotifyBcs5StateChanged()
    {
        // CanLoad and CanAct read the parent's BCS5 state, which this object cannot observe, so
        // the parent calls this to refresh them.
        OnPropertyChanged(nameof(CanLoad));
        OnPropertyChanged(nameof(CanAct));
    }

    /// <summary>Sets cached data from a snapshot (used for sections from other events).</summary>
    internal void SetCachedData(List<VelratoPlayerData> players, VelratoMovementData movement, List<VelratoHandRecord>? handRecords = null)
    {
        // The movement must have at least one round, and every round a table list, because
        // TableCount takes a Max over them.
        _players = players;
        _movementData = movement;
        _handRecords = handRecords ?? [];
        PlayerCount = players.Count;
        RoundCount = movement.Rounds.Count;
        TableCount = movement.Rounds.Max(r => r.Tables.Count);
    }

    /// <summary>Marks as loaded without sending to BCS5 (used for sections from other events).</summary>
    internal void MarkAsLoaded()
    {
        // Unlike LoadData, this sends nothing to BCS5. It only sets the flags and status so the
        // section counts as loaded.
        IsLoaded = true;
        IsPolling = true;
        StatusText = $"✓ {SectionName} — Active";
        StatusColor = "Green";
        OnPropertyChanged(nameof(CanLoad));
        OnPropertyChanged(nameof(CanAct));
    }

    /// <summary>
    /// Returns true on any structural difference between the cached and new movement. Round count,
    /// largest table count, each table's pairs and board list, and tables or rounds present on one
    /// side only are all compared.
    /// </summary>
    private bool CheckMovementChanged(VelratoMovementData newMovement)
    {
        // With nothing cached, any new movement counts as changed.
        if (_movementData == null)
            return true;

        if (newMovement.Rounds.Count != _movementData.Rounds.Count)
            return true;

        // Both movements need at least one round here. The caller checks the new one, and the
        // cached one came from a load that took the same Max.
        var oldMaxTable = _movementData.Rounds.Max(r => r.Tables.Count);
        var newMaxTable = newMovement.Rounds.Max(r => r.Tables.Count);
        if (newMaxTable != oldMaxTable)
            return true;

        foreach (var newRound in newMovement.Rounds)
        {
            // Rounds and tables are matched by number, not by position, so a reordered list with
            // the same content is not a change.
            var oldRound = _movementData.Rounds.FirstOrDefault(r => r.RoundNumber == newRound.RoundNumber);
            if (oldRound == null)
                return true;

            foreach (var newTable in newRound.Tables)
            {
                var oldTable = oldRound.Tables.FirstOrDefault(t => t.TableNumber == newTable.TableNumber);
                if (oldTable == null)
                    return true;

                if (oldTable.NorthSouthPair != newTable.NorthSouthPair ||
                    oldTable.EastWestPair != newTable.EastWestPair)
                    return true;

                // Boards are compared in order. For example, [1,2,3] against [3,2,1] counts as
                // changed.
                if (!oldTable.Boards.SequenceEqual(newTable.Boards))
                    return true;
            }

            // This reverse pass catches tables that were dropped from a round, which the forward
            // pass cannot see.
            foreach (var oldTable in oldRound.Tables)
            {
                if (!newRound.Tables.Any(t => t.TableNumber == oldTable.TableNumber))
                    return true;
            }
        }

        foreach (var oldRound in _movementData.Rounds)
        {
            if (!newMovement.Rounds.Any(r => r.RoundNumber == oldRound.RoundNumber))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fills in a pair number that is zero or negative from the movement table with the same round
    /// and table. For example, NS 0 and EW 5 at round 2, table 3, where the movement has NS 7,
    /// gives (7, 5).
    /// </summary>
    private (int nsPair, int ewPair) ResolveResultPairs(ResultDTO result)
    {
        var nsPair = result.PairNorthSouth;
        var ewPair = result.PairEastWest;

        if (nsPair > 0 && ewPair > 0)
            return (nsPair, ewPair);

        // With no cached movement or no matching round or table, the lookup yields null and a
        // missing pair stays 0.
        var movementTable = _movementData?.Rounds
            .FirstOrDefault(r => r.RoundNumber == result.RoundNumber)?
            .Tables.FirstOrDefault(t => t.TableNumber == result.TableNumber);

        if (nsPair <= 0)
        {
            nsPair = movementTable?.NorthSouthPair ?? 0;
        }

        if (ewPair <= 0)
        {
            ewPair = movementTable?.EastWestPair ?? 0;
        }

        // The erase is still sent with the partial pairs. Only a warning is logged.
        if (nsPair <= 0 || ewPair <= 0)
        {
            Logger.Warn(
                $"[{SectionLetter}] Could not fully resolve pairs for deleted result T{result.TableNumber} R{result.RoundNumber} B{result.BoardNumber} (NS={nsPair}, EW={ewPair})");
        }

        return (nsPair, ewPair);
    }

    /// <summary>
    /// The push and pull signatures list the same nine fields in the same order, so a result pulled
    /// from VELRATO and later polled back unchanged from BCS5 gives an equal string and is not pushed
    /// again. Changing the fields or order in one of them without the other breaks that match.
    /// </summary>
    private static string BuildSubmissionSignature(VelratoResultSubmission submission) =>
        $"{submission.Round}|{submission.Table}|{submission.Board}|{submission.NsPair}|{submission.EwPair}|{submission.Contract}|{submission.Declarer}|{submission.Tricks}|{submission.Lead}";

    private static string BuildRetrievedSignature(VelratoRetrievedResult result) =>
        $"{result.Round}|{result.Table}|{result.Board}|{result.NsPair}|{result.EwPair}|{result.Contract}|{result.Declarer}|{result.Tricks}|{result.Lead}";
}
