// Stand-in for the VELRATO club website's connect API, which can't be had here. It serves the
// sections of velrato-data.json under /connect_api/ and keeps submitted results in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelratoStandIn;

public static class VelratoServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Builds the server on http://localhost:5080 unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "velrato-data.json")))!;
        var sections = data["sections"]!.AsArray().Select(node => new Section(node!)).ToList();

        app.MapPost("/connect_api/{call}", (string call, ApiRequest request) =>
        {
            var section = sections.FirstOrDefault(s => s.Id == request.SectionId);
            if (section == null || section.Key != request.SectionKey)
                return Reply(false, "Unknown section ID or wrong section key", statusCode: 401);
            lock (section)
                return Handle(section, call, request.Data);
        });
        return app;
    }

    private static IResult Handle(Section section, string call, JsonElement data)
    {
        switch (call)
        {
            case "validate":
                return Reply(true, $"Section {section.Letter} of {section.EventName} is in state '{section.State}'", new
                {
                    sectionLetter = section.Letter,
                    eventName = section.EventName,
                    date = section.Date,
                    sectionState = section.State
                });
            case "players":
                return Reply(true, $"{section.Node["players"]!.AsArray().Count} player(s)", section.Node["players"]);
            case "movement":
                return Reply(true, $"{section.Node["movement"]!["rounds"]!.AsArray().Count} round(s)", section.Node["movement"]);
            case "hand-records":
                return Reply(true, $"{section.Node["handRecords"]!.AsArray().Count} hand record(s)", section.Node["handRecords"]);
            case "retrieve-result":
                var stored = section.Results.Values.OrderBy(r => r.Round).ThenBy(r => r.Table).ThenBy(r => r.Board).ToList();
                return Reply(true, $"{stored.Count} result(s)", stored);
            case "submit-result":
                var result = data.Deserialize<Result>(JsonOptions)!;
                return section.TryStore(result)
                    ? Reply(true, $"Result of board {result.Board} stored")
                    : Reply(false, $"Round {result.Round} table {result.Table} is not in section {section.Letter}'s movement");
            case "submit-results":
                var batch = data.Deserialize<List<Result>>(JsonOptions)!;
                var accepted = batch.Count(section.TryStore);
                return Reply(true, $"{accepted} of {batch.Count} result(s) accepted", new { accepted });
            case "erase-result":
                var erased = data.Deserialize<Result>(JsonOptions)!;
                return Reply(true, section.Results.Remove((erased.Round, erased.Table, erased.Board))
                    ? $"Result of board {erased.Board} erased"
                    : $"No result of board {erased.Board} to erase");
            default:
                return Reply(false, $"Unknown call '{call}'", statusCode: 404);
        }
    }

    private static IResult Reply(bool success, string message, object? data = null, int statusCode = 200) =>
        Results.Json(new { success, message, data }, JsonOptions, statusCode: statusCode);

    private sealed record ApiRequest(string SectionId, string SectionKey, JsonElement Data);

    private sealed record Result(int Round, int Table, int Board, int NsPair, int EwPair,
        string? Contract, string? Declarer, int Tricks, string? Lead);

    /// <summary>One section of the data file, with the results submitted to it.</summary>
    private sealed class Section(JsonNode node)
    {
        public JsonNode Node { get; } = node;
        public string Id => (string)Node["sectionId"]!;
        public string Key => (string)Node["sectionKey"]!;
        public string Letter => (string)Node["letter"]!;
        public string EventName => (string)Node["eventName"]!;
        public string Date => (string)Node["date"]!;
        public string State => (string)Node["state"]!;
        public Dictionary<(int Round, int Table, int Board), Result> Results { get; } = [];

        /// <summary>Stores a result whose round and table are in the movement, replacing an earlier one.</summary>
        public bool TryStore(Result result)
        {
            var inMovement = Node["movement"]!["rounds"]!.AsArray().Any(round =>
                (int)round!["roundNumber"]! == result.Round &&
                round["tables"]!.AsArray().Any(table => (int)table!["tableNumber"]! == result.Table));
            if (inMovement)
                Results[(result.Round, result.Table, result.Board)] = result;
            return inMovement;
        }
    }
}
