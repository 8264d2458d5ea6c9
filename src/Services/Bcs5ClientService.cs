using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;

namespace GardeVio.Services;

/// <summary>
/// Client of the Bridgemate Control Software's Data Connector (BCS5), which runs on the same PC.
/// Each command goes with its DTO as JSON over HTTP; the Data Connector answers with a message.
/// </summary>
public class Bcs5ClientService
{
    public const string DefaultAddress = "http://localhost:5090/";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public Bcs5ClientService(string address = DefaultAddress)
    {
        _httpClient = new HttpClient { BaseAddress = new Uri(address) };
    }

    public bool IsConnected { get; private set; }

    /// <summary>The session of the latest successful initialize.</summary>
    public string SessionGuid { get; private set; } = string.Empty;

    public async Task<(bool, string)> ConnectAsync()
    {
        var (success, message) = await SendAsync(HttpMethod.Get, string.Empty, null);
        IsConnected = success;
        return (success, success
            ? $"Connected to BCS5 Data Connector at {_httpClient.BaseAddress}"
            : $"BCS5 Data Connector at {_httpClient.BaseAddress} not reached: {message}");
    }

    public async Task<(bool, string)> InitializeAsync(InitDTO initDto)
    {
        var (success, message) = await SendAsync(HttpMethod.Post, "initialize", initDto);
        if (success)
            SessionGuid = initDto.Sessions.FirstOrDefault()?.SessionGuid ?? string.Empty;
        return (success, success ? message : $"Initialize failed: {message}");
    }

    /// <summary>An empty initialize: clears all the Data Connector holds.</summary>
    public Task<(bool, string)> ClearDataAsync() => InitializeAsync(new InitDTO());

    /// <summary>Resumes the current session with the data already on the Data Connector's side.</summary>
    public async Task<(bool, string)> ContinueAsync()
    {
        var (success, message) = await SendAsync(HttpMethod.Post, "continue", new { SessionGuid });
        if (success)
            IsConnected = true;
        return (success, success ? message : $"Continue failed: {message}");
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }

    /// <summary>Results entered or erased at the tables since the last poll; null when the poll failed.</summary>
    public Task<(ResultDTO[]? results, string message)> PollForResultsAsync() => GetResultsAsync("results/new");

    /// <summary>Every result the Data Connector holds for the session; null when the poll failed.</summary>
    public Task<(ResultDTO[]? results, string message)> PollAllResultsAsync() => GetResultsAsync("results/all");

    public Task<(bool, string)> UpdateScoringGroupsAsync(List<ScoringGroupDTO> scoringGroups) =>
        PostAsync("scoringgroups", scoringGroups, $"{scoringGroups.Count} scoring group(s)");

    public Task<(bool, string)> UpdatePlayerDataAsync(PlayerDataDTO[] players) =>
        PostAsync("players", players, $"{players.Length} player(s)");

    public Task<(bool, string)> UpdateMovementAsync(SectionUpdateDTO sectionUpdate) =>
        PostAsync("movement", sectionUpdate, $"Movement of section {sectionUpdate.Letters} ({sectionUpdate.Tables.Length} tables)");

    public Task<(bool, string)> UpdateParticipationsAsync(ParticipationDTO[] participations) =>
        PostAsync("participations", participations, $"{participations.Length} participation(s)");

    public Task<(bool, string)> SendResultsAsync(ResultDTO[] results) =>
        PostAsync("results", results, $"{results.Length} result(s)");

    public Task<(bool, string)> UpdateHandrecordsAsync(HandrecordDTO[] handrecords) =>
        PostAsync("handrecords", handrecords, $"{handrecords.Length} hand record(s)");

    private async Task<(bool, string)> PostAsync(string path, object body, string what)
    {
        var (success, message) = await SendAsync(HttpMethod.Post, path, body);
        return (success, success ? $"{what} sent to BCS5" : $"{what} not sent to BCS5: {message}");
    }

    private async Task<(ResultDTO[]? results, string message)> GetResultsAsync(string path)
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{path}?sessionGuid={Uri.EscapeDataString(SessionGuid)}");
            if (!response.IsSuccessStatusCode)
                return (null, $"Poll failed: {await ReadMessageAsync(response)}");

            var results = await response.Content.ReadFromJsonAsync<ResultDTO[]>(JsonOptions) ?? [];
            return (results, results.Length == 0 ? "No results in BCS5" : $"{results.Length} result(s) from BCS5");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (ex is HttpRequestException)
                IsConnected = false;
            return (null, $"Poll failed: {ex.Message}");
        }
    }

    private async Task<(bool, string)> SendAsync(HttpMethod method, string path, object? body)
    {
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            using var response = await _httpClient.SendAsync(request);
            return (response.IsSuccessStatusCode, await ReadMessageAsync(response));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (ex is HttpRequestException)
                IsConnected = false;
            return (false, ex.Message);
        }
    }

    /// <summary>The Data Connector's answer is {"message": "..."}; the HTTP status stands in when there is none.</summary>
    private static async Task<string> ReadMessageAsync(HttpResponseMessage response)
    {
        try
        {
            var reply = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions);
            if (reply.TryGetProperty("message", out var message))
                return message.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
        }
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
    }
}
