/*
 * Converts VELRATO players, movements and hand records into DataConnector DTOs, and converts board
 * results in both directions between the two formats. BuildInitDto and BuildMultiSectionInitDto
 * build a complete InitDTO, and BuildSectionUpdateDto builds an update for a session that already
 * exists. All three use BuildTableRounds for tables and rounds, BuildPlayerData for player rows
 * and BuildParticipations for starting seats. ConvertResultToSubmission turns integer level,
 * denomination and stake values into a contract string, and ConvertRetrievedResultToDto parses
 * such a string back. Both share AdjustedContractByLevel and its inverse, so the negative adjusted
 * levels round-trip.
 */
using GardeVio.Api;
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;
using NLog;

namespace GardeVio.Services;

/// <summary>
/// Holds no mutable state, only the two read-only lookup tables. Results vary between calls only
/// through fresh GUIDs and the clock reading in the Init builders.
/// </summary>
public static class DataTransformer
{
    /// <summary>
    /// Failures in this class are logged and then handled by skipping or falling back; none is
    /// thrown. This covers validation warnings, a missing round 1, players not seated in round 1,
    /// bad lead cards and unparseable contracts.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Maps negative result levels -1 to -9 to two-letter contract codes. Both conversion
    /// directions read this table, so a new entry round-trips and IsResultLevelSupportedForApi also
    /// starts accepting that level.
    /// </summary>
    private static readonly Dictionary<int, string> AdjustedContractByLevel = new()
    {
        [-1] = "MM",
        [-2] = "MA",
        [-3] = "MP",
        [-4] = "AM",
        [-5] = "AA",
        [-6] = "AP",
        [-7] = "PM",
        [-8] = "PA",
        [-9] = "PP",
    };

    /// <summary>
    /// Inverse of the table above, built once when the type initializes. ToDictionary throws on a
    /// duplicate key, and the comparer ignores case, so the forward codes must stay distinct even
    /// when case is ignored.
    /// </summary>
    private static readonly Dictionary<string, int> AdjustedLevelByContract =
        AdjustedContractByLevel.ToDictionary(kvp => kvp.Value, kvp => kvp.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Generates a random 32-character hex GUID.
    /// </summary>
    public static string CreateGuid()
    {
        // The "N" format gives 32 hex digits with no hyphens, which are then upper-cased. Each
        // call is independent, so the event and session GUIDs of one build never match.
        return Guid.NewGuid().ToString("N").ToUpper();
    }

    /// <summary>
    /// Data for a single section in a multi-session event.
    /// Groups one club's section with its players, movement/tables, and hand records.
    /// </summary>
    public class SectionData
    {
        /// <summary>Club event name.</summary>
        public required string EventName { get; init; }

        /// <summary>Section letter (e.g., "A").</summary>
        public required string SectionLetter { get; init; }

        /// <summary>Friendly section name (e.g., "Section A").</summary>
        public string SectionName => $"Section {SectionLetter}";

        /// <summary>Player data for this section.</summary>
        public required List<VelratoPlayerData> Players { get; init; }

        /// <summary>Movement data for this section.</summary>
        public required VelratoMovementData Movement { get; init; }

        /// <summary>Hand records for this section (optional).</summary>
        public List<VelratoHandRecord> HandRecords { get; init; } = [];
    }

    /// <summary>
    /// Builds an InitDTO with a single session/scoring group/section.
    /// Players are seated at their current table positions.
    /// </summary>
    /// <param name="players">Players with Seat and pair assignments from VELRATO.</param>
    /// <param name="movement">Movement data with per-round tables and board ranges.</param>
    /// <param name="sessionName">Display name for the session (e.g., club name).</param>
    /// <param name="sectionLetter">Section letter (default "A").</param>
    /// <param name="handRecords">Optional hand records from VELRATO.</param>
    /// <returns>A complete InitDTO.</returns>
    public static InitDTO BuildInitDto(
        List<VelratoPlayerData> players,
        VelratoMovementData movement,
        string sessionName,
        string sectionLetter = "A",
        List<VelratoHandRecord>? handRecords = null)
    {
        // A case-insensitive "TEAMS" gives 30. A null or any other value gives 10.
        int gameType = (movement.GameType?.ToUpper() ?? "PAIRS") == "TEAMS" ? 30 : 10;
        string scoringMethod = movement.ScoringMethod?.ToUpper() ?? "MATCHPOINTS";
        // Code 40 is used only for teams scored by matchpoints, where a null method counts as
        // MATCHPOINTS. For example, GameType "teams" with ScoringMethod null gives 30 and 40.
        // Pairs with any method, or teams with "IMPS", gives 10.
        int scoringMethodEncoding = gameType == 30 && scoringMethod == "MATCHPOINTS" ? 40 : 10;

        // Winners defaults to 1. MissingPair is passed on with its sign as given, and null becomes
        // 0 in the SectionDTO.
        int winners = movement.Winners ?? 1;
        int? missingPair = movement.MissingPair;

        // Generate session/event GUIDs
        string eventGuid = CreateGuid();
        // Both GUIDs are new on every call, so calling again describes a new event and session
        // rather than updating the earlier one.
        string sessionGuid = CreateGuid();
        // Local time is read once, so Year through Minute all describe the same instant.
        var now = DateTime.Now;

        // --- Build table rounds data ---
        var tableRounds = BuildTableRounds(movement, sessionGuid, sectionLetter);

        // --- Build TableDTO[] from collected table rounds ---
        var tables = tableRounds.Keys
            .OrderBy(k => k)
            .Select(tableNum => new TableDTO
            {
                SessionGuid = sessionGuid,
                SectionLetters = sectionLetter,
                TableNumber = tableNum,
                Rounds = tableRounds[tableNum].OrderBy(r => r.RoundNumber).ToArray()
            })
            .ToArray();

        // --- Build Section ---
        var section = new SectionDTO
        {
            SessionGuid = sessionGuid,
            ScoringGroupNumber = 1,
            Letters = sectionLetter,
            Name = sessionName,
            Tables = tables,
            GameType = gameType,
            Winners = winners,
            MissingPair = missingPair ?? 0
        };

        // --- Build ScoringGroup ---
        var scoringGroup = new ScoringGroupDTO
        {
            SessionGuid = sessionGuid,
            ScoringGroupNumber = 1,
            Name = sessionName,
            Sections = [section],
            ScoringMethod = scoringMethodEncoding
        };

        // --- Build Session ---
        var session = new SessionDTO
        {
            SessionGuid = sessionGuid,
            EventGuid = eventGuid,
            Name = sessionName,
            Year = now.Year,
            Month = now.Month,
            Day = now.Day,
            Hour = now.Hour,
            Minute = now.Minute,
            ScoringGroups = [scoringGroup]
        };

        // --- Build player/participation/handrecord data ---
        var playerDataArr = BuildPlayerData(players, sessionGuid);
        // Participations come only from round 1. A player whose pair is not seated there is
        // skipped, so this array can be shorter than playerDataArr.
        var participations = BuildParticipations(players, movement, sessionGuid, sectionLetter);
        // A null or empty hand-record list gives an empty array rather than null.
        var handrecordsArr = handRecords != null && handRecords.Any()
            ? BuildHandrecordDtos(handRecords, sessionGuid, sectionLetter, scoringGroupNumber: 1)
            : [];

        // Every nested DTO carries the same sessionGuid, and eventGuid appears both here and on
        // the session; that shared value ties the parts together.
        var initDto = new InitDTO
        {
            Commands = 0x07,
            EventGuid = eventGuid,
            Sessions = [session],
            PlayerData = playerDataArr,
            Participations = participations,
            Handrecords = handrecordsArr
        };

        // A failed validation is only logged, and the DTO is returned either way. The ?? []
        // handles ValidationMessages being null.
        if (!initDto.Validate())
        {
            // The validation messages are joined with "; " into a single log entry.
            Logger.Warn("InitDTO validation warnings: {Warnings}",
                string.Join("; ", initDto.ValidationMessages ?? []));
        }
        else
        {
            Logger.Info("InitDTO validated successfully");
        }

        // The caller receives the DTO whether or not validation passed.
        return initDto;
    }

    /// <summary>
    /// Builds a single InitDTO containing multiple sessions/scoring groups/sections
    /// for multi-session events. Each section data group becomes a ScoringGroupDTO.
    /// </summary>
    /// <param name="sections">Section data for each club's event.</param>
    /// <param name="eventName">Display name for the event.</param>
    /// <returns>A complete InitDTO with all session/scoring group data.</returns>
    public static InitDTO BuildMultiSectionInitDto(
        List<SectionData> sections,
        string eventName)
    {
        // All sections share one event GUID and one session GUID; clubs are told apart by scoring
        // group number.
        string eventGuid = CreateGuid();
        string sessionGuid = CreateGuid();
        // One clock reading dates the single session.
        var now = DateTime.Now;

        // These flat lists gather the rows of every section across every group, in input order.
        var allPlayerData = new List<PlayerDataDTO>();
        var allParticipations = new List<ParticipationDTO>();
        var allHandrecords = new List<HandrecordDTO>();
        var scoringGroupDtos = new List<ScoringGroupDTO>();

        // Sections are grouped by EventName with case ignored, so "Club" and "club" become one
        // scoring group. GroupBy keeps groups in order of first appearance and takes each key from
        // the first section seen.
        var clubGroups = sections.GroupBy(s => s.EventName, StringComparer.OrdinalIgnoreCase).ToList();
        int scoringGroupNumber = 0;

        foreach (var group in clubGroups)
        {
            // Numbering starts at 1 and rises by one per group. The same number goes on that
            // group's sections and hand records.
            scoringGroupNumber++;
            var sectionDtos = new List<SectionDTO>();
            // The group method starts at 10 and becomes 40 once any section in the group is teams
            // scored by matchpoints. For example, a pairs section plus a teams-matchpoints section
            // gives the whole group 40.
            int scoringGroupMethod = 10;

            foreach (var sec in group)
            {
                // Each section is encoded separately, using the same rules as BuildInitDto.
                int gameType = (sec.Movement.GameType?.ToUpper() ?? "PAIRS") == "TEAMS" ? 30 : 10;
                string secScoringMethod = sec.Movement.ScoringMethod?.ToUpper() ?? "MATCHPOINTS";
                int secMethodCode = gameType == 30 && secScoringMethod == "MATCHPOINTS" ? 40 : 10;
                if (secMethodCode == 40)
                {
                    scoringGroupMethod = 40;
                }

                // Winners and MissingPair come from each section's own movement.
                int winners = sec.Movement.Winners ?? 1;
                int? missingPair = sec.Movement.MissingPair;

                // Tables are built per section under the shared session GUID and are told apart
                // only by section letter.
                var tableRounds = BuildTableRounds(sec.Movement, sessionGuid, sec.SectionLetter);
                var tables = tableRounds.Keys
                    .OrderBy(k => k)
                    .Select(tableNum => new TableDTO
                    {
                        SessionGuid = sessionGuid,
                        SectionLetters = sec.SectionLetter,
                        TableNumber = tableNum,
                        Rounds = tableRounds[tableNum].OrderBy(r => r.RoundNumber).ToArray()
                    })
                    .ToArray();

                // The section is named "Section X" from its letter, unlike BuildInitDto, which
                // uses the session name.
                var section = new SectionDTO
                {
                    SessionGuid = sessionGuid,
                    ScoringGroupNumber = scoringGroupNumber,
                    Letters = sec.SectionLetter,
                    Name = sec.SectionName,
                    Tables = tables,
                    GameType = gameType,
                    Winners = winners,
                    MissingPair = missingPair ?? 0
                };
                sectionDtos.Add(section);

                // Player rows from every section are concatenated; duplicates across sections are
                // not removed.
                var playerData = BuildPlayerData(sec.Players, sessionGuid);
                allPlayerData.AddRange(playerData);

                // Each section's participations are found in that section's own round 1.
                var participations = BuildParticipations(sec.Players, sec.Movement, sessionGuid, sec.SectionLetter);
                allParticipations.AddRange(participations);

                // HandRecords defaults to an empty list, so sections without hand records add
                // nothing.
                if (sec.HandRecords.Any())
                {
                    // Hand records are tagged with the current group number and the section
                    // letter.
                    var hr = BuildHandrecordDtos(sec.HandRecords, sessionGuid, sec.SectionLetter, scoringGroupNumber);
                    allHandrecords.AddRange(hr);
                }
            }

            // The group's name is the grouping key, the club event name.
            scoringGroupDtos.Add(new ScoringGroupDTO
            {
                SessionGuid = sessionGuid,
                ScoringGroupNumber = scoringGroupNumber,
                Name = group.Key,
                Sections = sectionDtos.ToArray(),
                ScoringMethod = scoringGroupMethod
            });
        }

        // The one session holds every scoring group and takes eventName as its name.
        var session = new SessionDTO
        {
            SessionGuid = sessionGuid,
            EventGuid = eventGuid,
            Name = eventName,
            Year = now.Year,
            Month = now.Month,
            Day = now.Day,
            Hour = now.Hour,
            Minute = now.Minute,
            ScoringGroups = scoringGroupDtos.ToArray()
        };

        // Its Commands value is the same as in BuildInitDto.
        var initDto = new InitDTO
        {
            Commands = 0x07,
            EventGuid = eventGuid,
            Sessions = [session],
            PlayerData = allPlayerData.ToArray(),
            Participations = allParticipations.ToArray(),
            Handrecords = allHandrecords.ToArray()
        };

        // As in BuildInitDto, a failed validation is logged and the DTO is still returned.
        if (!initDto.Validate())
        {
            Logger.Warn("Multi-section InitDTO validation warnings: {Warnings}",
                string.Join("; ", initDto.ValidationMessages ?? []));
        }
        else
        {
            // The count is the number of input sections, not the number of scoring groups.
            Logger.Info("Multi-section InitDTO validated: {Count} section(s)", sections.Count);
        }

        return initDto;
    }

    /// <summary>
    /// Converts VELRATO hand records to DataScreen HandrecordDTO format.
    /// </summary>
    public static HandrecordDTO[] BuildHandrecordDtos(List<VelratoHandRecord> handRecords, string sessionGuid, string sectionLetter, int scoringGroupNumber)
    {
        // Creates one DTO per record, in input order, and copies fields unchanged. Board numbers
        // are not checked. The double-dummy values are copied whether or not HasDoubleDummy is
        // set.
        return handRecords.Select(h => new HandrecordDTO
        {
            SessionGuid = sessionGuid,
            ScoringGroupNumber = scoringGroupNumber,
            SectionLetters = sectionLetter,
            BoardNumber = h.BoardNumber,
            // Hand cards
            NorthSpades = h.NorthSpades,
            NorthHearts = h.NorthHearts,
            NorthDiamonds = h.NorthDiamonds,
            NorthClubs = h.NorthClubs,
            EastSpades = h.EastSpades,
            EastHearts = h.EastHearts,
            EastDiamonds = h.EastDiamonds,
            EastClubs = h.EastClubs,
            SouthSpades = h.SouthSpades,
            SouthHearts = h.SouthHearts,
            SouthDiamonds = h.SouthDiamonds,
            SouthClubs = h.SouthClubs,
            WestSpades = h.WestSpades,
            WestHearts = h.WestHearts,
            WestDiamonds = h.WestDiamonds,
            WestClubs = h.WestClubs,
            // DoubleDummy
            HasHandEvaluationData = h.HasDoubleDummy,
            DoubleDummyNorthClubs   = h.DdNorthClubs,   DoubleDummyNorthDiamonds = h.DdNorthDiamonds,
            DoubleDummyNorthHearts  = h.DdNorthHearts,  DoubleDummyNorthSpades   = h.DdNorthSpades,
            DoubleDummyNorthNoTrump = h.DdNorthNt,
            DoubleDummyEastClubs    = h.DdEastClubs,    DoubleDummyEastDiamonds   = h.DdEastDiamonds,
            DoubleDummyEastHearts   = h.DdEastHearts,   DoubleDummyEastSpades     = h.DdEastSpades,
            DoubleDummyEastNoTrump  = h.DdEastNt,
            DoubleDummySouthClubs   = h.DdSouthClubs,   DoubleDummySouthDiamonds  = h.DdSouthDiamonds,
            DoubleDummySouthHearts  = h.DdSouthHearts,  DoubleDummySouthSpades    = h.DdSouthSpades,
            DoubleDummySouthNoTrump = h.DdSouthNt,
            DoubleDummyWestClubs    = h.DdWestClubs,    DoubleDummyWestDiamonds   = h.DdWestDiamonds,
            DoubleDummyWestHearts   = h.DdWestHearts,   DoubleDummyWestSpades     = h.DdWestSpades,
            DoubleDummyWestNoTrump  = h.DdWestNt,
        }).ToArray();
    }

    /// <summary>
    /// Collects table rounds from all movement rounds, grouped by table number.
    /// Each unique table number gets a list of RoundDTOs.
    /// </summary>
    private static Dictionary<int, List<RoundDTO>> BuildTableRounds(
        VelratoMovementData movement,
        string sessionGuid,
        string sectionLetter)
    {
        // Collect rounds from all movement rounds, keyed by table number
        var tableRounds = new Dictionary<int, List<RoundDTO>>();

        // Rounds are read in the order given. Callers sort each table's rounds by RoundNumber
        // afterwards, so input order does not affect the output.
        foreach (var boardRound in movement.Rounds)
        {
            foreach (var table in boardRound.Tables)
            {
                // A table's list is created the first time its number appears, so a table that
                // appears in only some rounds gets only those rounds.
                if (!tableRounds.ContainsKey(table.TableNumber))
                {
                    tableRounds[table.TableNumber] = [];
                }

                // Boards are sorted so the first and last are the minimum and maximum. Gaps are
                // not kept: boards {1,3} give the range 1 to 3. An empty list gives 0 to 0.
                var boardList = table.Boards.OrderBy(b => b).ToList();
                int lowBoard = boardList.Any() ? boardList.First() : 0;
                int highBoard = boardList.Any() ? boardList.Last() : 0;

                // If either pair is 0, the range is forced to 0 to 0 whatever boards were listed.
                if (table.NorthSouthPair == 0 || table.EastWestPair == 0)
                {
                    // Bye-table markers (0-0): force 0-0 board ranges
                    lowBoard = 0;
                    highBoard = 0;
                }

                // Pair numbers are copied as they are; only the board range is changed for bye
                // tables.
                tableRounds[table.TableNumber].Add(new RoundDTO
                {
                    SessionGuid = sessionGuid,
                    SectionLetters = sectionLetter,
                    TableNumber = table.TableNumber,
                    RoundNumber = boardRound.RoundNumber,
                    PairNS = table.NorthSouthPair,
                    PairEW = table.EastWestPair,
                    LowBoardNumber = lowBoard,
                    HighBoardNumber = highBoard
                });
            }
        }

        // Dictionary order is not defined, so every caller sorts the keys before building
        // TableDTOs.
        return tableRounds;
    }

    /// <summary>
    /// Converts VELRATO player data to DataScreen PlayerDataDTO format.
    /// Player names come directly from VELRATO.
    /// </summary>
    public static PlayerDataDTO[] BuildPlayerData(
        List<VelratoPlayerData> players,
        string sessionGuid)
    {
        // The player Id as a string becomes PlayerNumber. BuildParticipations produces the same
        // string, which links a seat to its player row.
        return players.Select(p => new PlayerDataDTO
        {
            SessionGuid = sessionGuid,
            PlayerNumber = p.Id.ToString(),
            FirstName = p.FirstName,
            LastName = p.LastName,
            CountryCode = string.Empty
        }).ToArray();
    }

    /// <summary>
    /// Converts VELRATO participation data to DataScreen ParticipationDTO format.
    /// The round-1 table is found by pair number; the seat (N/E/S/W) gives the direction.
    /// </summary>
    public static ParticipationDTO[] BuildParticipations(
        List<VelratoPlayerData> players,
        VelratoMovementData movement,
        string sessionGuid,
        string sectionLetter)
    {
        // Players that cannot be seated are left out of this list rather than stopping the build.
        var participations = new List<ParticipationDTO>();

        // Participations always use Round=0 ("At Start").
        var round1 = movement.Rounds.FirstOrDefault(r => r.RoundNumber == 1);
        // Round 1 is found by RoundNumber, not by list position. Without it, an empty array is
        // returned after a warning.
        if (round1 == null)
        {
            Logger.Warn("No round 1 found in movement data - cannot build participations");
            return [];
        }

        foreach (var player in players)
        {
            // Find which table this player sits at in round 1
            var round1Table = round1.Tables.FirstOrDefault(t =>
                t.NorthSouthPair == player.PairNumber ||
                t.EastWestPair == player.PairNumber);

            if (round1Table == null)
            {
                Logger.Warn("Player {First} {Last} (pair {Pair}) not found in round 1 tables",
                    player.FirstName, player.LastName, player.PairNumber);
                // A player whose pair is not found is skipped, so their row in PlayerData has no
                // participation.
                continue;
            }

            // Seat is upper-cased before matching, so "n" counts as North. Any letter other than
            // N, E, S or W also maps to North.
            var direction = SeatToDirection(player.Seat);

            // Every participation uses RoundNumber 0, whatever round its table came from.
            participations.Add(new ParticipationDTO
            {
                SessionGuid = sessionGuid,
                SectionLetters = sectionLetter,
                TableNumber = round1Table.TableNumber,
                Direction = direction,
                RoundNumber = 0,
                PlayerNumber = player.Id.ToString()
            });
        }

        return participations.ToArray();
    }

    /// <summary>
    /// Converts a seat letter (N/E/S/W) to a TableDirection enum value.
    /// </summary>
    private static TableDirection SeatToDirection(string seat) => seat.ToUpper() switch
    {
        "N" => TableDirection.North,
        "E" => TableDirection.East,
        "S" => TableDirection.South,
        "W" => TableDirection.West,
        _ => TableDirection.North
    };

    /// <summary>
    /// Builds a SectionUpdateDTO + PlayerDataDTO[] pair for incremental player updates.
    /// Used when players arrive after the session is already loaded.
    /// Only round-1 participations are included.
    /// </summary>
    public static (SectionUpdateDTO sectionUpdate, PlayerDataDTO[] newPlayers) BuildSectionUpdateDto(
        List<VelratoPlayerData> players,
        VelratoMovementData movement,
        string sessionGuid,
        string sectionLetter = "A",
        int scoringGroupNumber = 1)
    {
        // The game type and method codes follow the same rules as BuildInitDto.
        int gameType = (movement.GameType?.ToUpper() ?? "PAIRS") == "TEAMS" ? 30 : 10;
        string scoringMethod = movement.ScoringMethod?.ToUpper() ?? "MATCHPOINTS";
        int scoringMethodEncoding = gameType == 30 && scoringMethod == "MATCHPOINTS" ? 40 : 10;

        int winners = movement.Winners ?? 1;
        // Unlike BuildInitDto, this value goes through Math.Abs below.
        int? missingPair = movement.MissingPair;

        // Build tables with their round details (same logic as BuildInitDto)
        var tableRounds = BuildTableRounds(movement, sessionGuid, sectionLetter);

        // Tables are rebuilt in full from the movement, not only for the new players.
        var tables = tableRounds.Keys
            .OrderBy(k => k)
            .Select(tableNum => new TableDTO
            {
                SessionGuid = sessionGuid,
                SectionLetters = sectionLetter,
                TableNumber = tableNum,
                Rounds = tableRounds[tableNum].OrderBy(r => r.RoundNumber).ToArray()
            })
            .ToArray();

        // Build player data summary
        var playerData = BuildPlayerData(players, sessionGuid);

        // Build round-1 participations only
        var participations = BuildParticipations(players, movement, sessionGuid, sectionLetter);

        // Uses the caller's sessionGuid so the update targets a session that already exists.
        // MissingPair becomes its absolute value, so -3 gives 3 and null gives 0.
        var sectionUpdate = new SectionUpdateDTO
        {
            SessionGuid = sessionGuid,
            ScoringGroupNumber = scoringGroupNumber,
            ScoringGroupScoringMethod = scoringMethodEncoding,
            Letters = sectionLetter,
            Winners = winners,
            GameType = gameType,
            MissingPair = Math.Abs(missingPair ?? 0),
            Tables = tables,
            AddedPlayers = playerData,
            Participations = participations
        };

        // The second item is the same array instance as AddedPlayers.
        return (sectionUpdate, playerData);
    }

    /// <summary>
    /// Converts a DataConnector ResultDTO (from DataScreen) to an VELRATO result submission.
    /// DataConnector: Direction 1-4, Denomination 1-5, Stake 0-2.
    /// VELRATO API: Contract "3NT", declarer letter, tricks count, lead card.
    /// </summary>
    public static VelratoResultSubmission ConvertResultToSubmission(ResultDTO result)
    {
        // Map declarer direction
        var declarer = result.DeclarerDirection switch
        {
            1 => "N",
            2 => "E",
            3 => "S",
            4 => "W",
            _ => "?"
        };

        // Map denomination
        var denomination = result.Denomination switch
        {
            1 => "C",
            2 => "D",
            3 => "H",
            4 => "S",
            5 => "NT",
            _ => ""
        };

        // Map stake (X/XX suffix)
        var stake = result.Stake switch
        {
            1 => "X",
            2 => "XX",
            _ => ""
        };

        // Build contract string — special codes for non-contract results (adjusted scores)
        string contract;
        // The checks run in order: levels 1 to 7 give real contracts, 0 gives PASS, -10 gives NP,
        // and -1 to -9 give adjusted codes. For example, level 3, denomination 5 and stake 1 give
        // "3NTX". An unknown denomination yields only the level and stake, such as "3X". Any other
        // level also becomes NP, which cannot be told apart from -10 afterwards;
        // IsResultLevelSupportedForApi lets callers check first.
        if (result.Level >= 1 && result.Level <= 7)
        {
            contract = $"{result.Level}{denomination}{stake}";
        }
        else if (result.Level == 0)
        {
            // Pass — no contract made
            contract = "PASS";
        }
        else if (result.Level == -10)
        {
            // NP — neutral non-played board
            contract = "NP";
        }
        else if (AdjustedContractByLevel.TryGetValue(result.Level, out var adjustedContract))
        {
            // The adjusted code is sent as the contract with no denomination or stake.
            contract = adjustedContract;
        }
        else
        {
            // Unsupported/out-of-domain level. Treat as NP.
            contract = "NP";
        }

        // Calculate made tricks from total tricks = level + 6 + overtricks
        int madeTricks = 0;
        // Tricks are sent relative to the contract. Non-contract results send 0.
        if (result.Level >= 1 && result.Level <= 7)
        {
            int required = result.Level + 6;
            // For example, level 4 with 9 total tricks needs 10, giving -1, one down. With 12
            // total tricks it gives +2.
            madeTricks = result.TotalTricks - required;
        }

        // Convert lead card from rank/suit ints to string (e.g., 14, 1 -> "AC")
        var lead = ConvertLeadCard(result.LeadCardRank, result.LeadCardSuit);

        // Declarer can be "?" for an unknown direction, and Lead is empty when no valid lead card
        // was given.
        return new VelratoResultSubmission
        {
            Round = result.RoundNumber,
            Table = result.TableNumber,
            NsPair = result.PairNorthSouth,
            EwPair = result.PairEastWest,
            Board = result.BoardNumber,
            Contract = contract,
            Declarer = declarer,
            Tricks = madeTricks,
            Lead = lead
        };
    }

    /// <summary>
    /// Converts lead card rank/suit integers to a string.
    /// Rank: 2-14 (2-9, T=10, J=11, Q=12, K=13, A=14), Suit: 1=C, 2=D, 3=H, 4=S.
    /// Returns empty string if no lead card (rank=0 or invalid).
    /// </summary>
    private static string ConvertLeadCard(int rank, int suit)
    {
        // A rank of 0 or below means no lead was recorded. It returns empty without a warning.
        if (rank <= 0) return string.Empty;

        // Ranks 2 to 9 stay as digits, and 10 to 14 become letters. For example, rank 10 with suit
        // 3 gives "TH".
        var rankChar = rank switch
        {
            >= 2 and <= 9 => rank.ToString(),
            10 => "T",
            11 => "J",
            12 => "Q",
            13 => "K",
            14 => "A",
            _ => ""
        };

        var suitChar = suit switch
        {
            1 => "C",
            2 => "D",
            3 => "H",
            4 => "S",
            _ => ""
        };

        // A rank of 1 or above 14, or a suit outside 1 to 4, is logged and gives an empty string.
        if (string.IsNullOrEmpty(rankChar) || string.IsNullOrEmpty(suitChar))
        {
            Logger.Warn("Invalid lead card: rank={Rank}, suit={Suit}", rank, suit);
            return string.Empty;
        }

        return rankChar + suitChar;
    }

    /// <summary>
    /// Converts an VELRATO `retrieve-result` payload into a DataScreen ResultDTO.
    /// </summary>
    public static ResultDTO ConvertRetrievedResultToDto(
        VelratoRetrievedResult result,
        string sessionGuid,
        string sectionLetter)
    {
        // Null becomes empty. The string is trimmed at its ends and upper-cased, so " 3ntx "
        // becomes "3NTX".
        var normalizedContract = (result.Contract ?? string.Empty).Trim().ToUpperInvariant();
        int level;
        int denomination = 0;
        int stake = 0;

        // PASS, NP and the adjusted codes are tested before the digit check. Otherwise the
        // adjusted codes, which start with letters, would fall through to NP.
        if (normalizedContract == "PASS")
        {
            level = 0;
        }
        else if (normalizedContract == "NP")
        {
            level = -10;
        }
        else if (AdjustedLevelByContract.TryGetValue(normalizedContract, out var adjustedLevel))
        {
            level = adjustedLevel;
        }
        else if (string.IsNullOrEmpty(normalizedContract) || normalizedContract[0] < '1' || normalizedContract[0] > '7')
        {
            // Empty strings and strings that start with anything other than 1 to 7 are logged and
            // mapped to NP.
            Logger.Warn("Unexpected contract '{Contract}' for result T{Table} R{Round} B{Board}; mapping to NP",
                result.Contract, result.Table, result.Round, result.Board);
            level = -10;
        }
        else
        {
            // The level is read from the first digit, and the rest is parsed as denomination then
            // stake. For example, "4SXX" gives level 4, denomination 4 and stake 2, and "3NT"
            // gives 3, 5 and 0.
            level = normalizedContract[0] - '0';
            var suffix = normalizedContract[1..];

            if (suffix.StartsWith("NT"))
            {
                denomination = 5;
                suffix = suffix[2..];
            }
            else if (suffix.Length > 0)
            {
                // An unknown letter gives denomination 0 but still uses up one character, so "3ZX"
                // gives level 3, denomination 0 and stake 1.
                denomination = suffix[0] switch
                {
                    'C' => 1,
                    'D' => 2,
                    'H' => 3,
                    'S' => 4,
                    _ => 0
                };
                suffix = suffix[1..];
            }

            // Only an exact "X" or "XX" sets the stake. Any other trailing text leaves stake 0
            // without a warning.
            if (suffix == "XX")
            {
                stake = 2;
            }
            else if (suffix == "X")
            {
                stake = 1;
            }
        }

        // Unlike the contract, the declarer is matched case-sensitively, so "n" gives 0.
        var declarerDirection = result.Declarer switch
        {
            "N" => 1,
            "E" => 2,
            "S" => 3,
            "W" => 4,
            _ => 0
        };

        // N or S picks the North-South pair. Any other value, including an unknown declarer, picks
        // the East-West pair.
        var declaringPair = result.Declarer is "N" or "S" ? result.NsPair : result.EwPair;

        int totalTricks = 0;
        if (level >= 1 && level <= 7)
        {
            // This reverses ConvertResultToSubmission: level 4 with Tricks -1 gives 9 total
            // tricks. Non-contract results keep 0.
            totalTricks = level + 6 + result.Tricks;
        }

        int leadRank = 0, leadSuit = 0;
        // The lead is parsed only when it is exactly two characters, so "10H" or "" leaves both
        // values at 0. Each character is checked on its own, so "AX" gives rank 14 and suit 0.
        if (!string.IsNullOrEmpty(result.Lead) && result.Lead.Length == 2)
        {
            leadRank = result.Lead[0] switch
            {
                >= '2' and <= '9' => result.Lead[0] - '0',
                'T' => 10,
                'J' => 11,
                'Q' => 12,
                'K' => 13,
                'A' => 14,
                _ => 0
            };
            leadSuit = result.Lead[1] switch
            {
                'C' => 1,
                'D' => 2,
                'H' => 3,
                'S' => 4,
                _ => 0
            };
        }

        // Every converted result gets the fixed ScoringDirection 3.
        return new ResultDTO
        {
            SessionGuid = sessionGuid,
            SectionLetters = sectionLetter,
            TableNumber = result.Table,
            RoundNumber = result.Round,
            BoardNumber = result.Board,
            PairNorthSouth = result.NsPair,
            PairEastWest = result.EwPair,
            DeclaringPair = declaringPair,
            DeclarerDirection = declarerDirection,
            Level = level,
            Denomination = denomination,
            Stake = stake,
            TotalTricks = totalTricks,
            LeadCardRank = leadRank,
            LeadCardSuit = leadSuit,
            ScoringDirection = 3
        };
    }

    /// <summary>
    /// Returns true if the given outbound result level is representable in the
    /// VELRATO result API contract mapping used by this connector.
    /// </summary>
    public static bool IsResultLevelSupportedForApi(int level)
    {
        // Returns true for 1 to 7, 0, -10 and each level in AdjustedContractByLevel. For example,
        // 8 or -11 gives false; ConvertResultToSubmission would send those as NP.
        return (level >= 1 && level <= 7) ||
               level == 0 ||
               level == -10 ||
               AdjustedContractByLevel.ContainsKey(level);
    }
}
