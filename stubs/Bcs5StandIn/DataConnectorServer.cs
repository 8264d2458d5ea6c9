// Stand-in for the Bridgemate Control Software's (BCS5) Data Connector, a host program that drives the
// table terminals and can't be had here. It keeps in memory what GardeVio sends, and POST /terminal
// enters or erases a result as a table terminal would.
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;

namespace Bcs5StandIn;

public static class DataConnectorServer
{
    /// <summary>Builds the server on http://localhost:5090 unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5090");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var held = new HeldEvent();

        IResult Locked(Func<IResult> handle)
        {
            lock (held)
                return handle();
        }

        app.MapGet("/", () => Locked(held.Summary));
        app.MapPost("/initialize", (InitDTO init) => Locked(() => held.Initialize(init)));
        app.MapPost("/continue", (ContinueRequest request) => Locked(() =>
            held.Refuse([request.SessionGuid]) ?? Reply($"Session {request.SessionGuid} continued")));
        app.MapPost("/scoringgroups", (List<ScoringGroupDTO> groups) => Locked(() =>
            held.Refuse(groups.Select(g => g.SessionGuid)) ?? held.UpdateScoringGroups(groups)));
        app.MapPost("/players", (PlayerDataDTO[] players) => Locked(() =>
            held.Refuse(players.Select(p => p.SessionGuid)) ?? held.UpdatePlayers(players)));
        app.MapPost("/movement", (SectionUpdateDTO update) => Locked(() =>
            held.Refuse([update.SessionGuid]) ?? held.UpdateSection(update)));
        app.MapPost("/participations", (ParticipationDTO[] participations) => Locked(() =>
            held.Refuse(participations.Select(p => p.SessionGuid)) ?? held.UpdateParticipations(participations)));
        app.MapPost("/handrecords", (HandrecordDTO[] handrecords) => Locked(() =>
            held.Refuse(handrecords.Select(h => h.SessionGuid)) ?? held.UpdateHandrecords(handrecords)));
        app.MapPost("/results", (ResultDTO[] results) => Locked(() =>
            held.Refuse(results.Select(r => r.SessionGuid)) ?? held.StoreResults(results)));
        app.MapGet("/results/new", (string? sessionGuid) => Locked(() =>
            held.Refuse([sessionGuid]) ?? Results.Ok(held.TakeNewResults())));
        app.MapGet("/results/all", (string? sessionGuid) => Locked(() =>
            held.Refuse([sessionGuid]) ?? Results.Ok(held.Results.Values.ToArray())));
        app.MapPost("/terminal", (ResultDTO result) => Locked(() => held.EnterAtTable(result)));
        return app;
    }

    internal static IResult Reply(string message, int statusCode = 200) =>
        Results.Json(new { message }, statusCode: statusCode);

    private sealed record ContinueRequest(string? SessionGuid);
}

/// <summary>The event the Data Connector holds: what initialize and the updates sent, and the results.</summary>
internal sealed class HeldEvent
{
    private readonly List<ResultDTO> _newResults = [];

    public string? SessionGuid { get; private set; }
    public List<ScoringGroupDTO> Groups { get; } = [];
    public Dictionary<string, PlayerDataDTO> Players { get; } = [];
    public List<ParticipationDTO> Participations { get; } = [];
    public Dictionary<(string Letters, int Board), HandrecordDTO> Handrecords { get; } = [];
    public Dictionary<(string Letters, int Table, int Round, int Board), ResultDTO> Results { get; } = [];

    private IEnumerable<SectionDTO> Sections => Groups.SelectMany(g => g.Sections);

    public IResult Summary() => Microsoft.AspNetCore.Http.Results.Ok(new
    {
        sessionGuid = SessionGuid,
        sections = Sections.Select(s => new
        {
            s.Letters,
            s.ScoringGroupNumber,
            tables = s.Tables.Select(t => t.TableNumber)
        }),
        players = Players.Count,
        participations = Participations.Count,
        handrecords = Handrecords.Count,
        results = Results.Count
    });

    /// <summary>Holds the event, or clears everything when it has no sessions.</summary>
    public IResult Initialize(InitDTO init)
    {
        if (init.Sessions.Length > 0 && !init.Validate())
            return DataConnectorServer.Reply(string.Join("; ", init.ValidationMessages), 400);

        SessionGuid = init.Sessions.FirstOrDefault()?.SessionGuid;
        Groups.Clear();
        Players.Clear();
        Participations.Clear();
        Handrecords.Clear();
        Results.Clear();
        _newResults.Clear();
        if (SessionGuid == null)
            return DataConnectorServer.Reply("Data Connector cleared");

        Groups.AddRange(init.Sessions.SelectMany(s => s.ScoringGroups));
        UpdatePlayers(init.PlayerData);
        Participations.AddRange(init.Participations);
        UpdateHandrecords(init.Handrecords);
        return DataConnectorServer.Reply($"Session {SessionGuid} initialized with section(s) {string.Join(", ", Sections.Select(s => s.Letters))}");
    }

    /// <summary>A refusal when a DTO names another session than the one held; null when all is well.</summary>
    public IResult? Refuse(IEnumerable<string?> sessionGuids)
    {
        var other = sessionGuids.FirstOrDefault(g => g != SessionGuid);
        return SessionGuid == null || other != null
            ? DataConnectorServer.Reply($"Session '{other}' is not held", 409)
            : null;
    }

    public IResult UpdateScoringGroups(List<ScoringGroupDTO> groups)
    {
        Groups.RemoveAll(g => groups.Any(n => n.ScoringGroupNumber == g.ScoringGroupNumber));
        Groups.AddRange(groups);
        return DataConnectorServer.Reply($"{groups.Count} scoring group(s) updated");
    }

    public IResult UpdatePlayers(PlayerDataDTO[] players)
    {
        foreach (var player in players)
            Players[player.PlayerNumber] = player;
        return DataConnectorServer.Reply($"{players.Length} player(s) updated");
    }

    /// <summary>Replaces the section's movement, adding the section to its scoring group when it is new.</summary>
    public IResult UpdateSection(SectionUpdateDTO update)
    {
        var section = SectionDTO.CreateFromSectionUpdateDTO(update);
        var group = Groups.FirstOrDefault(g => g.ScoringGroupNumber == update.ScoringGroupNumber);
        if (group == null)
        {
            group = new ScoringGroupDTO
            {
                SessionGuid = update.SessionGuid,
                ScoringGroupNumber = update.ScoringGroupNumber,
                ScoringMethod = update.ScoringGroupScoringMethod
            };
            Groups.Add(group);
        }
        foreach (var g in Groups)
        {
            section.Name = g.Sections.FirstOrDefault(s => s.Letters == update.Letters)?.Name ?? section.Name;
            g.Sections = g.Sections.Where(s => s.Letters != update.Letters).ToArray();
        }
        group.Sections = [.. group.Sections, section];
        UpdatePlayers(update.AddedPlayers);
        if (update.Participations.Length > 0)
            UpdateParticipations(update.Participations);
        return DataConnectorServer.Reply($"Section {update.Letters} updated with {update.Tables.Length} table(s)");
    }

    /// <summary>Replaces the participations of the sections named.</summary>
    public IResult UpdateParticipations(ParticipationDTO[] participations)
    {
        Participations.RemoveAll(p => participations.Any(n => n.SectionLetters == p.SectionLetters));
        Participations.AddRange(participations);
        return DataConnectorServer.Reply($"{participations.Length} participation(s) updated");
    }

    public IResult UpdateHandrecords(HandrecordDTO[] handrecords)
    {
        foreach (var handrecord in handrecords)
            Handrecords[(handrecord.SectionLetters, handrecord.BoardNumber)] = handrecord;
        return DataConnectorServer.Reply($"{handrecords.Length} hand record(s) updated");
    }

    public IResult StoreResults(ResultDTO[] results)
    {
        var refused = results.Select(Store).OfType<string>().ToList();
        return refused.Count == 0
            ? DataConnectorServer.Reply($"{results.Length} result(s) stored")
            : DataConnectorServer.Reply($"{results.Length - refused.Count} of {results.Length} result(s) stored; {string.Join("; ", refused)}", 400);
    }

    /// <summary>A result entered or erased at a table: stored, and handed out once by the next poll.</summary>
    public IResult EnterAtTable(ResultDTO result)
    {
        if (SessionGuid == null)
            return DataConnectorServer.Reply("No session is held", 409);
        result.SessionGuid = SessionGuid;
        if (result.IsDeleted)
        {
            if (!Results.TryGetValue(Key(result), out var stored) || stored.IsDeleted)
                return DataConnectorServer.Reply($"No result of board {result.BoardNumber} at table {result.SectionLetters}{result.TableNumber} round {result.RoundNumber} to erase", 404);
            result.PairNorthSouth = stored.PairNorthSouth;
            result.PairEastWest = stored.PairEastWest;
            Results[Key(result)] = result;
        }
        else if (Store(result) is { } refusal)
        {
            return DataConnectorServer.Reply(refusal, 400);
        }
        _newResults.Add(result);
        return DataConnectorServer.Reply($"Result of board {result.BoardNumber} {(result.IsDeleted ? "erased" : "entered")} at table {result.SectionLetters}{result.TableNumber}");
    }

    public ResultDTO[] TakeNewResults()
    {
        var taken = _newResults.ToArray();
        _newResults.Clear();
        return taken;
    }

    /// <summary>Stores a result for a round played at a table of a held section; the reason when it is refused.</summary>
    private string? Store(ResultDTO result)
    {
        var round = Sections
            .Where(s => s.Letters == result.SectionLetters)
            .SelectMany(s => s.Tables)
            .Where(t => t.TableNumber == result.TableNumber)
            .SelectMany(t => t.Rounds)
            .FirstOrDefault(r => r.RoundNumber == result.RoundNumber);
        if (round == null)
            return $"Section {result.SectionLetters} has no table {result.TableNumber} in round {result.RoundNumber}";

        if (result.PairNorthSouth <= 0)
            result.PairNorthSouth = round.PairNS;
        if (result.PairEastWest <= 0)
            result.PairEastWest = round.PairEW;
        Results[Key(result)] = result;
        return null;
    }

    private static (string, int, int, int) Key(ResultDTO r) => (r.SectionLetters, r.TableNumber, r.RoundNumber, r.BoardNumber);
}
