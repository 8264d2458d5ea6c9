/*
 * Exercises TeldaLixApiCommunicator end to end against a local Velrato server that is started in
 * each test and serves the sections of its data file. Each test builds communicators for sections
 * by id and key through Communicator. The tests then check connection validation, the section data
 * read back, and the submit, replace, erase and read cycle for results. Failures are checked
 * through null or false return values and the communicator's Errors list.
 */
using GardeVio.Api;
using VelratoStandIn;

namespace GardeVio.Tests;

public class TeldaLixApiCommunicatorTests
{
    /// <summary>A communicator for a section of the stand-in's data file, made as TestConnection makes it.</summary>
    internal static TeldaLixApiCommunicator Communicator(string address, string sectionId, string sectionKey) =>
        new(new VelratoSectionConfiguration { SectionId = sectionId, SectionKey = sectionKey, ApiBaseUrl = address + "connect_api/" }, null);

    [Fact]
    public async Task ValidateConnection_RightKeyGivesSection_WrongKeyIsRefused()
    {
        // await using stops the server when the test ends, so each test runs against its own
        // server and results stored by one test stay out of the others.
        await using var velrato = await StandIns.StartAsync(VelratoServer.Create);

        using var teams = Communicator(velrato.Address(), "2001", "TEAM9X");
        var section = await teams.ValidateConnectionAsync();
        Assert.NotNull(section);
        // The tuple comparison checks four section fields with one assert.
        Assert.Equal(("T", "Winter Teams", "2026-12-10", "closed"), (section.SectionLetter, section.EventName, section.Date, section.SectionState));
        Assert.Contains("Winter Teams", teams.LastMessage);

        using var wrong = Communicator(velrato.Address(), "1001", "MONB3Q");
        Assert.Null(await wrong.ValidateConnectionAsync());
        // A refused key reports no section and leaves exactly this one message in Errors.
        Assert.Equal(["Unknown section ID or wrong section key"], wrong.Errors);
        // Reading with a refused key yields an empty player list rather than throwing.
        Assert.Empty(await wrong.GetPlayersAsync());

        using var right = Communicator(velrato.Address(), "1001", "MONA7K");
        Assert.Equal("entry", (await right.ValidateConnectionAsync())?.SectionState);
        Assert.Empty(right.Errors);

        // Port 1 on the loopback address makes the connection fail, and the call must then return
        // null with a single recorded error.
        using var unreachable = Communicator("http://127.0.0.1:1/", "1001", "MONA7K");
        Assert.Null(await unreachable.ValidateConnectionAsync());
        Assert.Single(unreachable.Errors);
    }

    [Fact]
    public async Task SectionData_ComesBackAsTheDataFileHoldsIt()
    {
        await using var velrato = await StandIns.StartAsync(VelratoServer.Create);
        using var api = Communicator(velrato.Address(), "1002", "MONB3Q");

        var players = await api.GetPlayersAsync();
        Assert.Equal(8, players.Count);
        Assert.Equal((201, "Ilse", "Kok", 1, "N"), (players[0].Id, players[0].FirstName, players[0].LastName, players[0].PairNumber, players[0].Seat));
        Assert.Equal("W", players[7].Seat);

        var movement = await api.GetMovementAsync();
        Assert.NotNull(movement);
        Assert.Null(movement.GameType);
        Assert.Equal([1, 2, 3], movement.Rounds.Select(r => r.RoundNumber));
        var table = movement.Rounds[1].Tables[1];
        // Rounds[1].Tables[1] is the second table of round 2: table 2, with pair 4 North-South
        // against pair 2 East-West, playing boards 3 and 4.
        Assert.Equal((2, 4, 2, "3,4"), (table.TableNumber, table.NorthSouthPair, table.EastWestPair, string.Join(",", table.Boards)));

        var handRecords = await api.GetHandRecordsAsync();
        Assert.Equal([1, 2, 3, 4, 5, 6], handRecords.Select(h => h.BoardNumber));
        // The sixteen suit strings of each board join to 52 characters, one per card of the deck.
        Assert.All(handRecords, h => Assert.Equal(52, string.Concat(h.NorthSpades, h.NorthHearts, h.NorthDiamonds, h.NorthClubs,
            h.EastSpades, h.EastHearts, h.EastDiamonds, h.EastClubs, h.SouthSpades, h.SouthHearts, h.SouthDiamonds, h.SouthClubs,
            h.WestSpades, h.WestHearts, h.WestDiamonds, h.WestClubs).Length));

        using var teams = Communicator(velrato.Address(), "2001", "TEAM9X");
        // The property pattern turns a null movement into a default tuple, so the assert fails
        // instead of throwing.
        Assert.Equal(("TEAMS", "MATCHPOINTS"), (await teams.GetMovementAsync()) is { } m ? (m.GameType, m.ScoringMethod) : default);
    }

    [Fact]
    public async Task Results_AreStoredReplacedCountedErasedAndRetrieved()
    {
        await using var velrato = await StandIns.StartAsync(VelratoServer.Create);
        using var api = Communicator(velrato.Address(), "1001", "MONA7K");

        Assert.True(await api.SubmitResultAsync(Submission(1, 1, 1, "3NT")));
        // This uses the same round, table and board as the previous call, so it replaces 3NT, and
        // only 4S is read back below.
        Assert.True(await api.SubmitResultAsync(Submission(1, 1, 1, "4S")));
        // Table 3 of round 1 is refused, and the refusal adds one entry to Errors.
        Assert.False(await api.SubmitResultAsync(Submission(1, 3, 1, "2H")));
        Assert.Single(api.Errors);

        // Two of the three are accepted. The read below shows the round 4 entry was not stored,
        // while 1NT is stored and then erased on the next line.
        var batch = await api.SubmitResultsAsync([Submission(1, 2, 2, "1NT"), Submission(4, 1, 7, "2C"), Submission(2, 1, 3, "PASS")]);
        Assert.Equal(2, batch?.Accepted);
        Assert.True(await api.SubmitErasedResultAsync(new VelratoErasedResultSubmission { Round = 1, Table = 2, Board = 2, NsPair = 3, EwPair = 4 }));

        var results = await api.GetResultsAsync();
        // Only the replacing 4S and the PASS remain after the refusal and the erase.
        Assert.Equal([(1, 1, 1, "4S"), (2, 1, 3, "PASS")], results.Select(r => (r.Round, r.Table, r.Board, r.Contract)));
        Assert.Equal((1, 2, "N", 1, "AC"), (results[0].NsPair, results[0].EwPair, results[0].Declarer, results[0].Tricks, results[0].Lead));
    }

    /// <summary>
    /// Every submission shares pairs 1 and 2, declarer North, one trick and the same lead, so
    /// submissions differ only in round, table, board and contract.
    /// </summary>
    private static VelratoResultSubmission Submission(int round, int table, int board, string contract) => new()
    {
        Round = round, Table = table, Board = board, NsPair = 1, EwPair = 2, Contract = contract, Declarer = "N", Tricks = 1, Lead = "AC"
    };
}
