/*
 * Checks DataTransformer's conversions between VELRATO website data and BCS5 DTOs without any
 * server. Shared builders make a small fixture: a three-round movement for pairs 1 to 4 at two
 * tables, four players with one lower-case seat, and sections that each carry one hand record. The
 * tests build multi-section and single-section init DTOs, a section update, and results converted
 * in both directions. They check the number codes, the grouping and sorting, and that every DTO
 * shares the session's GUID.
 */
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;
using GardeVio.Api;
using GardeVio.Services;

namespace GardeVio.Tests;

public class DataTransformerTests
{
    /// <summary>Pairs 1-4 at two tables for three rounds; table 2 is listed first, and pair 0 is a bye.</summary>
    private static VelratoMovementData Movement(string? gameType = null, string? scoringMethod = null) => new()
    {
        GameType = gameType,
        ScoringMethod = scoringMethod,
        Rounds = [.. new[] { (1, 2, 3, 4), (1, 3, 4, 0), (1, 4, 2, 3) }.Select((p, i) => new VelratoMovementRound
        {
            RoundNumber = i + 1,
            Tables =
            [
                new() { TableNumber = 2, NorthSouthPair = p.Item3, EastWestPair = p.Item4, Boards = [2 * i + 2, 2 * i + 1] },
                new() { TableNumber = 1, NorthSouthPair = p.Item1, EastWestPair = p.Item2, Boards = [2 * i + 1, 2 * i + 2] }
            ]
        })]
    };

    /// <summary>
    /// Player IDs firstId to firstId + 3 become the PlayerNumber strings, and Bram's lower-case
    /// seat "w" must still come out as West.
    /// </summary>
    private static List<VelratoPlayerData> Players(int firstId) =>
    [
        new() { Id = firstId, FirstName = "Anna", LastName = "Berg", PairNumber = 1, Seat = "N" },
        new() { Id = firstId + 1, FirstName = "Bram", LastName = "Claes", PairNumber = 2, Seat = "w" },
        new() { Id = firstId + 2, FirstName = "Carla", LastName = "Dekker", PairNumber = 3, Seat = "S" },
        new() { Id = firstId + 3, FirstName = "Dirk", LastName = "Evers", PairNumber = 4, Seat = "E" }
    ];

    /// <summary>
    /// The single hand record belongs to board 1 and carries double-dummy figures, which are used
    /// to check the hand-evaluation fields.
    /// </summary>
    private static DataTransformer.SectionData Section(string eventName, string letter, int firstId, VelratoMovementData movement) => new()
    {
        EventName = eventName,
        SectionLetter = letter,
        Players = Players(firstId),
        Movement = movement,
        HandRecords = [new() { BoardNumber = 1, NorthSpades = "AKQ", HasDoubleDummy = true, DdNorthNt = 9, DdWestSpades = 4 }]
    };

    [Fact]
    public void MultiSectionInitDto_OneSessionWithGroupsTablesParticipationsAndHandRecords()
    {
        // The sections are given in the order A, T, B. B has no game type or scoring method, and
        // its event name differs from A's only in case.
        var init = DataTransformer.BuildMultiSectionInitDto(
        [
            Section("Monday Pairs", "A", 101, Movement("PAIRS", "MATCHPOINTS")),
            Section("Winter Teams", "T", 301, Movement("teams", null)),
            Section("monday pairs", "B", 201, Movement())
        ], "Club night");

        Assert.Empty(init.ValidationMessages);
        var session = Assert.Single(init.Sessions);
        var guid = session.SessionGuid;
        Assert.Equal("Club night", session.Name);
        // A and B share group 1 because their event names match regardless of case, and the group
        // keeps the first spelling. Group numbers follow the order in which event names first
        // appear.
        Assert.Equal([(1, "Monday Pairs", 10, "A,B"), (2, "Winter Teams", 40, "T")],
            session.ScoringGroups.Select(g => (g.ScoringGroupNumber, g.Name, g.ScoringMethod, string.Join(",", g.Sections.Select(s => s.Letters)))));
        var sections = session.ScoringGroups.SelectMany(g => g.Sections).ToList();
        // Pairs sections, and sections with no game type, get 10, while teams gets 30.
        Assert.Equal([10, 10, 30], sections.OrderBy(s => s.Letters).Select(s => s.GameType));
        Assert.All(sections, s => Assert.Equal(s.Letters == "T" ? 2 : 1, s.ScoringGroupNumber));

        var tables = sections.First(s => s.Letters == "A").Tables;
        // Tables come out sorted by number, even though the movement lists table 2 first in every
        // round.
        Assert.Equal([1, 2], tables.Select(t => t.TableNumber));
        Assert.All(tables, t => Assert.Equal([1, 2, 3], t.Rounds.Select(r => r.RoundNumber)));
        // tables[1] is table 2 and Rounds[2] is round 3, where p = (1, 4, 2, 3): NS is Item3 = 2,
        // EW is Item4 = 3, and boards [2*2+2, 2*2+1] = [6, 5] give low 5 and high 6.
        Assert.Equal((2, 3, 5, 6), tables[1].Rounds[2] is var r3 ? (r3.PairNS, r3.PairEW, r3.LowBoardNumber, r3.HighBoardNumber) : default);
        // In round 2 table 2 has pair 4 against pair 0. This bye round gets boards 0 and 0 even
        // though the movement lists boards 4 and 3.
        Assert.Equal((4, 0, 0, 0), tables[1].Rounds[1] is var bye ? (bye.PairNS, bye.PairEW, bye.LowBoardNumber, bye.HighBoardNumber) : default);

        // Three sections of four players each give 12.
        Assert.Equal(12, init.PlayerData.Length);
        var participations = init.Participations.Where(p => p.SectionLetters == "B").ToList();
        // Each pair's table and direction come from round 1, where pairs 1 and 2 sit at table 1
        // and pairs 3 and 4 at table 2.
        Assert.Equal([("201", 1, TableDirection.North), ("202", 1, TableDirection.West), ("203", 2, TableDirection.South), ("204", 2, TableDirection.East)],
            participations.Select(p => (p.PlayerNumber, p.TableNumber, p.Direction)));
        Assert.All(participations, p => Assert.Equal(0, p.RoundNumber));

        // Each section contributes its hand record with its letter and group number, in the order
        // A, B, T rather than the input order A, T, B.
        Assert.Equal([("A", 1), ("B", 1), ("T", 2)], init.Handrecords.Select(h => (h.SectionLetters, h.ScoringGroupNumber)));
        // Only the first record, section A's, is checked, to show that HasDoubleDummy and the Dd
        // fields map onto the hand-evaluation fields.
        Assert.Equal(("AKQ", true, 9, 4), init.Handrecords[0] is var h ? (h.NorthSpades, h.HasHandEvaluationData, h.DoubleDummyNorthNoTrump, h.DoubleDummyWestSpades) : default);

        // Collects the GUIDs from a round of section T, every player, every participation and
        // every hand record, all of which must equal the session's GUID.
        var guids = new[] { init.Sessions[0].ScoringGroups[1].Sections[0].Tables[1].Rounds[0].SessionGuid }
            .Concat(init.PlayerData.Select(p => p.SessionGuid))
            .Concat(init.Participations.Select(p => p.SessionGuid))
            .Concat(init.Handrecords.Select(p => p.SessionGuid));
        Assert.All(guids, g => Assert.Equal(guid, g));
    }

    [Fact]
    public void SingleSectionInitDto_EncodesGameTypeAndMethod_AndValidatesTables()
    {
        var teams = DataTransformer.BuildInitDto(Players(1), Movement("TEAMS", "matchpoints"), "Teams", "C");
        var section = teams.Sessions[0].ScoringGroups[0].Sections[0];
        // Teams gives game type 30, and matchpoints in any case gives scoring method 40. A
        // movement with Winners and MissingPair left unset gives 1 and 0.
        Assert.Equal((30, 40, "C", 1, 0), (section.GameType, teams.Sessions[0].ScoringGroups[0].ScoringMethod, section.Letters, section.Winners, section.MissingPair));
        Assert.True(teams.Validate());
        // With no handRecords argument the init DTO has none.
        Assert.Empty(teams.Handrecords);

        // For teams, IMPS gives scoring method 10, not 40.
        var imps = DataTransformer.BuildInitDto(Players(1), Movement("TEAMS", "IMPS"), "Teams");
        Assert.Equal(10, imps.Sessions[0].ScoringGroups[0].ScoringMethod);

        var movement = Movement();
        movement.Winners = 2;
        movement.MissingPair = -3;
        var pairs = DataTransformer.BuildInitDto(Players(1), movement, "Pairs", handRecords: [new() { BoardNumber = 5 }]);
        section = pairs.Sessions[0].ScoringGroups[0].Sections[0];
        // Winners 2 and MissingPair -3 are passed through unchanged in an init DTO, unlike the
        // section update below.
        Assert.Equal((10, 10, "A", 2, -3), (section.GameType, pairs.Sessions[0].ScoringGroups[0].ScoringMethod, section.Letters, section.Winners, section.MissingPair));
        Assert.Equal(5, Assert.Single(pairs.Handrecords).BoardNumber);

        var empty = DataTransformer.BuildInitDto(Players(1), new VelratoMovementData(), "Empty");
        Assert.False(empty.Validate());
        // A movement with no rounds leaves section A without tables, and Validate reports that.
        Assert.Contains("Section A has no tables", empty.ValidationMessages);
    }

    [Fact]
    public void SectionUpdateDto_MakesMissingPairPositive_AndCarriesPlayersAndParticipations()
    {
        var movement = Movement("TEAMS", null);
        movement.MissingPair = -4;
        var (update, players) = DataTransformer.BuildSectionUpdateDto(Players(11), movement, "S1", "D", 3);

        // MissingPair -4 becomes 4. A teams movement with no scoring method gives group method 40
        // and game type 30, and Winners defaults to 1.
        Assert.Equal(("S1", 3, 40, "D", 4, 30, 1), (update.SessionGuid, update.ScoringGroupNumber, update.ScoringGroupScoringMethod,
            update.Letters, update.MissingPair, update.GameType, update.Winners));
        Assert.Equal([1, 2], update.Tables.Select(t => t.TableNumber));
        Assert.Equal(["11", "12", "13", "14"], players.Select(p => p.PlayerNumber));
        // The update's AddedPlayers must be the very array returned beside it, not a copy.
        Assert.Same(players, update.AddedPlayers);
        Assert.Equal(4, update.Participations.Length);

        movement.Rounds.RemoveAt(0);
        // Only round number 1 yields participations. With it removed, rounds 2 and 3 remain but no
        // participations are built.
        Assert.Empty(DataTransformer.BuildSectionUpdateDto(Players(11), movement, "S1").sectionUpdate.Participations);
    }

    [Fact]
    public void Results_ConvertBothWays()
    {
        var entered = new ResultDTO
        {
            SectionLetters = "A", RoundNumber = 2, TableNumber = 1, BoardNumber = 3, PairNorthSouth = 1, PairEastWest = 3,
            DeclarerDirection = 1, Level = 3, Denomination = 5, Stake = 1, TotalTricks = 10, LeadCardRank = 14, LeadCardSuit = 1
        };
        var submission = DataTransformer.ConvertResultToSubmission(entered);
        // Level 3 needs 9 tricks, so 10 are sent as +1. Denomination 5 with stake 1 gives "3NTX",
        // declarer direction 1 gives "N", and rank 14 with suit 1 gives "AC".
        Assert.Equal((2, 1, 3, 1, 3, "3NTX", "N", 1, "AC"), (submission.Round, submission.Table, submission.Board,
            submission.NsPair, submission.EwPair, submission.Contract, submission.Declarer, submission.Tricks, submission.Lead));

        var back = DataTransformer.ConvertRetrievedResultToDto(Retrieved(submission.Contract, "N", submission.Tricks, submission.Lead), "S", "A");
        // DeclaringPair is 1, the NS pair, because North declared.
        Assert.Equal(("S", "A", 1, 1, 3, 5, 1, 10, 14, 1), (back.SessionGuid, back.SectionLetters, back.DeclaringPair, back.DeclarerDirection,
            back.Level, back.Denomination, back.Stake, back.TotalTricks, back.LeadCardRank, back.LeadCardSuit));
        // The lower-case "4hxx" is accepted: hearts is denomination 3, xx is stake 2, West gives
        // the EW pair 3, and -1 tricks becomes 4 + 6 - 1 = 9.
        Assert.Equal((3, 2, 3, 9), DataTransformer.ConvertRetrievedResultToDto(Retrieved("4hxx", "W", -1, "2D"), "S", "A")
            is var down ? (down.Denomination, down.Stake, down.DeclaringPair, down.TotalTricks) : default);

        var codes = new Dictionary<int, string>
        {
            [0] = "PASS", [-10] = "NP", [-1] = "MM", [-2] = "MA", [-3] = "MP", [-4] = "AM", [-5] = "AA",
            [-6] = "AP", [-7] = "PM", [-8] = "PA", [-9] = "PP"
        };
        // Each of these levels is sent with its code and with 0 tricks, whatever TotalTricks
        // holds. Read back in lower case, each gives the same level with denomination and tricks
        // of 0.
        foreach (var (level, contract) in codes)
        {
            Assert.True(DataTransformer.IsResultLevelSupportedForApi(level));
            var sent = DataTransformer.ConvertResultToSubmission(new ResultDTO { Level = level, TotalTricks = 8 });
            Assert.Equal((contract, 0), (sent.Contract, sent.Tricks));
            var got = DataTransformer.ConvertRetrievedResultToDto(Retrieved(contract.ToLowerInvariant(), "S", 0, ""), "S", "A");
            Assert.Equal((level, 0, 0), (got.Level, got.Denomination, got.TotalTricks));
        }

        Assert.False(DataTransformer.IsResultLevelSupportedForApi(8));
        Assert.False(DataTransformer.IsResultLevelSupportedForApi(-11));
        // An unsupported level is still sent, as "NP", the same code as level -10.
        Assert.Equal("NP", DataTransformer.ConvertResultToSubmission(new ResultDTO { Level = 8 }).Contract);
        // A contract that cannot be read comes back as level -10.
        Assert.Equal(-10, DataTransformer.ConvertRetrievedResultToDto(Retrieved("Z3", "N", 0, "AC"), "S", "A").Level);
        // Contract letters are read in either case, but the lower-case declarer "n" is not, and it
        // gives direction 0.
        Assert.Equal(0, DataTransformer.ConvertRetrievedResultToDto(Retrieved("1C", "n", 0, "AC"), "S", "A").DeclarerDirection);
        // The three-character lead "10C" is not read, so rank and suit are 0.
        Assert.Equal((0, 0), DataTransformer.ConvertRetrievedResultToDto(Retrieved("1C", "N", 0, "10C"), "S", "A")
            is var lead ? (lead.LeadCardRank, lead.LeadCardSuit) : default);
        // A lead rank of 15 is out of range and gives an empty lead.
        Assert.Equal(string.Empty, DataTransformer.ConvertResultToSubmission(new ResultDTO { Level = 1, LeadCardRank = 15, LeadCardSuit = 1 }).Lead);
    }

    /// <summary>
    /// The fixed round 2, table 1, board 3 and pairs 1 and 3 match the entered result above, so
    /// only contract, declarer, tricks and lead vary.
    /// </summary>
    private static VelratoRetrievedResult Retrieved(string contract, string declarer, int tricks, string lead) => new()
    {
        Round = 2, Table = 1, Board = 3, NsPair = 1, EwPair = 3, Contract = contract, Declarer = declarer, Tricks = tricks, Lead = lead
    };
}
