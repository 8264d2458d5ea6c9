using System.Net.Http.Json;
using System.Text.Json;
using Bcs5StandIn;
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;
using GardeVio.Api;
using GardeVio.Services;
using Microsoft.AspNetCore.Builder;
using VelratoStandIn;

namespace GardeVio.Tests;

public class Bcs5ClientServiceTests
{
    /// <summary>Fetches a section from the VELRATO stand-in as StartBcs5 does.</summary>
    private static async Task<DataTransformer.SectionData> FetchSection(WebApplication velrato, string id, string key)
    {
        // The communicator is disposed only after all four calls. If validation returns null, the
        // null-forgiving validation! lets EventName throw a NullReferenceException.
        using var api = TeldaLixApiCommunicatorTests.Communicator(velrato.Address(), id, key);
        var validation = await api.ValidateConnectionAsync();
        return new DataTransformer.SectionData
        {
            EventName = validation!.EventName,
            SectionLetter = validation.SectionLetter,
            Players = await api.GetPlayersAsync(),
            Movement = (await api.GetMovementAsync())!,
            HandRecords = await api.GetHandRecordsAsync()
        };
    }

    /// <summary>Starts both stand-ins and a client connected to a BCS5 initialized with the given sections.</summary>
    private static async Task<(WebApplication velrato, WebApplication bcs5, Bcs5ClientService client)> StartAsync(params (string id, string key)[] sections)
    {
        var velrato = await StandIns.StartAsync(VelratoServer.Create);
        var bcs5 = await StandIns.StartAsync(DataConnectorServer.Create);
        var client = new Bcs5ClientService(bcs5.Address());
        var data = new List<DataTransformer.SectionData>();
        // Every section is fetched from the website before connecting, so a bad ID or key fails
        // here, before BCS5 is touched.
        foreach (var (id, key) in sections)
            data.Add(await FetchSection(velrato, id, key));
        Assert.True((await client.ConnectAsync()).Item1);
        // The second argument becomes the session name, which is not a scoring-group name.
        var (initialized, message) = await client.InitializeAsync(DataTransformer.BuildMultiSectionInitDto(data, "Monday Pairs"));
        Assert.True(initialized, message);
        return (velrato, bcs5, client);
    }

    private static async Task<JsonElement> HeldAsync(WebApplication bcs5)
    {
        using var http = new HttpClient();
        return await http.GetFromJsonAsync<JsonElement>(bcs5.Address());
    }

    private static async Task<HttpResponseMessage> EnterAtTableAsync(WebApplication bcs5, ResultDTO result)
    {
        using var http = new HttpClient();
        // Posting to terminal plays the part of a result typed at a table and queues it for the
        // client's next poll.
        return await http.PostAsJsonAsync(bcs5.Address() + "terminal", result);
    }

    [Fact]
    public async Task StartBcs5_InitializesTheSessionWithItsSections()
    {
        var (velrato, bcs5, client) = await StartAsync(("1001", "MONA7K"), ("1002", "MONB3Q"));
        await using var _ = velrato;
        await using var __ = bcs5;

        Assert.True(client.IsConnected);
        var held = await HeldAsync(bcs5);
        Assert.Equal(client.SessionGuid, held.GetProperty("sessionGuid").GetString());
        // Thirty-two characters is the length of a GUID written without hyphens.
        Assert.Equal(32, client.SessionGuid.Length);
        Assert.Equal(["A", "B"], held.GetProperty("sections").EnumerateArray().Select(s => s.GetProperty("letters").GetString()));
        // These are the totals for both sections together; the LoadData test reaches the same
        // numbers by adding B after A, and B alone brings 6 hand records.
        Assert.Equal((16, 16, 12), (held.GetProperty("players").GetInt32(), held.GetProperty("participations").GetInt32(), held.GetProperty("handrecords").GetInt32()));

        // A second initialization whose session has no scoring groups is refused, and the client
        // keeps the GUID of the session that is already held.
        var (initialized, message) = await client.InitializeAsync(new InitDTO { Sessions = [new SessionDTO { SessionGuid = "X", Name = "Empty" }] });
        Assert.False(initialized);
        Assert.Contains("has no scoring groups", message);
        Assert.Equal(held.GetProperty("sessionGuid").GetString(), client.SessionGuid);
    }

    [Fact]
    public async Task LoadData_AddsASectionToTheRunningSession()
    {
        var (velrato, bcs5, client) = await StartAsync(("1001", "MONA7K"));
        await using var _ = velrato;
        await using var __ = bcs5;
        var a = await FetchSection(velrato, "1001", "MONA7K");
        var b = await FetchSection(velrato, "1002", "MONB3Q");
        var guid = client.SessionGuid;

        // As LoadData does: the scoring group is sent again with every loaded section and the new one.
        var (update, players) = DataTransformer.BuildSectionUpdateDto(b.Players, b.Movement, guid, "B", 1);
        // A's update is rebuilt only to supply its SectionDTO, because the group sent below has to
        // list every loaded section and not just the new one.
        var loaded = DataTransformer.BuildSectionUpdateDto(a.Players, a.Movement, guid, "A", 1).sectionUpdate;
        // ScoringMethod 10 is the value BuildMultiSectionInitDto gives a pairs group, so it
        // matches what StartAsync sent for section A.
        var group = new ScoringGroupDTO { SessionGuid = guid, ScoringGroupNumber = 1, Name = "Monday Pairs", ScoringMethod = 10,
            Sections = [SectionDTO.CreateFromSectionUpdateDTO(loaded), SectionDTO.CreateFromSectionUpdateDTO(update)] };
        // The steps go in the same order as LoadData: scoring groups first, so that section B
        // exists, then B's players, movement, participations and hand records.
        Assert.True((await client.UpdateScoringGroupsAsync([group])).Item1);
        Assert.True((await client.UpdatePlayerDataAsync(players)).Item1);
        Assert.True((await client.UpdateMovementAsync(update)).Item1);
        Assert.True((await client.UpdateParticipationsAsync(DataTransformer.BuildParticipations(b.Players, b.Movement, guid, "B"))).Item1);
        var (sent, message) = await client.UpdateHandrecordsAsync(DataTransformer.BuildHandrecordDtos(b.HandRecords, guid, "B", 1));
        Assert.True(sent);
        Assert.Equal("6 hand record(s) sent to BCS5", message);

        var held = await HeldAsync(bcs5);
        Assert.Equal(["A", "B"], held.GetProperty("sections").EnumerateArray().Select(s => s.GetProperty("letters").GetString()));
        Assert.Equal((16, 16, 12), (held.GetProperty("players").GetInt32(), held.GetProperty("participations").GetInt32(), held.GetProperty("handrecords").GetInt32()));

        update.SessionGuid = "OLD";
        var (refused, refusal) = await client.UpdateMovementAsync(update);
        Assert.False(refused);
        Assert.Contains("not held", refusal);
    }

    [Fact]
    public async Task ResultsAtTheTables_ArePolledOnce_AndGoBothWaysThroughTheWebsite()
    {
        var (velrato, bcs5, client) = await StartAsync(("1001", "MONA7K"));
        await using var _ = velrato;
        await using var __ = bcs5;

        // The entered result gives no pair numbers and no session GUID.
        var entered = new ResultDTO
        {
            SectionLetters = "A", TableNumber = 2, RoundNumber = 2, BoardNumber = 3, DeclarerDirection = 2,
            Level = 4, Denomination = 4, Stake = 1, TotalTricks = 9, LeadCardRank = 12, LeadCardSuit = 3
        };
        Assert.True((await EnterAtTableAsync(bcs5, entered)).IsSuccessStatusCode);

        var (polled, _) = await client.PollForResultsAsync();
        var result = Assert.Single(polled!);
        // The polled result must carry the held session's GUID and NS pair 4 and EW pair 2, none
        // of which were entered.
        Assert.Equal((client.SessionGuid, 4, 2, false), (result.SessionGuid, result.PairNorthSouth, result.PairEastWest, result.IsDeleted));
        // A second poll returns nothing, so each entered result is delivered only once.
        Assert.Empty((await client.PollForResultsAsync()).results!);

        using var api = TeldaLixApiCommunicatorTests.Communicator(velrato.Address(), "1001", "MONA7K");
        Assert.True(await api.SubmitResultAsync(DataTransformer.ConvertResultToSubmission(result)));
        var retrieved = Assert.Single(await api.GetResultsAsync());
        // Level 4 needs 4 + 6 = 10 tricks, so 9 tricks are sent as -1; denomination 4 with stake 1
        // gives "4SX", declarer direction 2 gives "E", and rank 12 with suit 3 gives "QH".
        Assert.Equal(("4SX", "E", -1, "QH"), (retrieved.Contract, retrieved.Declarer, retrieved.Tricks, retrieved.Lead));

        entered.IsDeleted = true;
        Assert.True((await EnterAtTableAsync(bcs5, entered)).IsSuccessStatusCode);
        // The deletion comes back as a new poll result that still carries pairs 4 and 2.
        var erased = Assert.Single((await client.PollForResultsAsync()).results!);
        Assert.Equal((true, 4, 2), (erased.IsDeleted, erased.PairNorthSouth, erased.PairEastWest));

        var (sent, message) = await client.SendResultsAsync([DataTransformer.ConvertRetrievedResultToDto(retrieved, client.SessionGuid, "A")]);
        Assert.True(sent, message);
        // Exactly one result is held, so the result sent back replaces the erased entry for the
        // same board. Its fields match what was typed at the table, which shows that nothing was
        // lost on the way through the website.
        var all = Assert.Single((await client.PollAllResultsAsync()).results!);
        Assert.Equal((4, 4, 1, 2, 9, 12, 3, false), (all.Level, all.Denomination, all.Stake, all.DeclarerDirection, all.TotalTricks, all.LeadCardRank, all.LeadCardSuit, all.IsDeleted));
    }

    [Fact]
    public async Task Continue_HoldsOnlyForTheHeldSession_AndALostConnectionShowsInPolling()
    {
        // bcs5 is not put in an await using because the test disposes it itself below.
        var (velrato, bcs5, client) = await StartAsync(("1002", "MONB3Q"));
        await using var _ = velrato;

        Assert.True((await client.ContinueAsync()).Item1);
        Assert.True((await client.ClearDataAsync()).Item1);
        Assert.True((await HeldAsync(bcs5)).GetProperty("sections").GetArrayLength() == 0);
        // After ClearData the session is no longer held, so Continue is refused.
        var (continued, message) = await client.ContinueAsync();
        Assert.False(continued);
        Assert.Contains("not held", message);
        // With nothing held, polling gives null results, but the client stays connected because
        // the request itself succeeded.
        Assert.Null((await client.PollForResultsAsync()).results);
        Assert.True(client.IsConnected);

        await bcs5.DisposeAsync();
        // Once the server is gone the request itself fails, and that, unlike a refusal, marks the
        // client as disconnected.
        var (results, lost) = await client.PollForResultsAsync();
        Assert.Null(results);
        Assert.False(client.IsConnected);
        Assert.StartsWith("Poll failed", lost);
    }
}
