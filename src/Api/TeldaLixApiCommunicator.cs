using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace GardeVio.Api;

/// <summary>
/// Client of the club website's (VELRATO) connect API for one section. Every call is a POST to
/// ApiBaseUrl + call name with the section's ID and key and the call's data; the website answers
/// with success, a message and the data asked for.
/// </summary>
public class TeldaLixApiCommunicator : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly VelratoSectionConfiguration _config;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;

    public TeldaLixApiCommunicator(VelratoSectionConfiguration config, HttpClient? httpClient)
    {
        _config = config;
        _ownsHttpClient = httpClient == null;
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>The error messages of the latest call only.</summary>
    public List<string> Errors { get; } = [];

    /// <summary>The website's message in its latest answer.</summary>
    public string LastMessage { get; private set; } = string.Empty;

    public async Task<VelratoValidationResponse?> ValidateConnectionAsync() =>
        (await CallAsync<VelratoValidationResponse>("validate")).Data;

    public async Task<List<VelratoPlayerData>> GetPlayersAsync() =>
        (await CallAsync<List<VelratoPlayerData>>("players")).Data ?? [];

    public async Task<VelratoMovementData?> GetMovementAsync() =>
        (await CallAsync<VelratoMovementData>("movement")).Data;

    public async Task<List<VelratoHandRecord>> GetHandRecordsAsync() =>
        (await CallAsync<List<VelratoHandRecord>>("hand-records")).Data ?? [];

    public async Task<List<VelratoRetrievedResult>> GetResultsAsync() =>
        (await CallAsync<List<VelratoRetrievedResult>>("retrieve-result")).Data ?? [];

    public async Task<bool> SubmitResultAsync(VelratoResultSubmission submission) =>
        (await CallAsync<object>("submit-result", submission)).Success;

    public async Task<VelratoBatchSubmitResponse?> SubmitResultsAsync(List<VelratoResultSubmission> submissions) =>
        (await CallAsync<VelratoBatchSubmitResponse>("submit-results", submissions)).Data;

    public async Task<bool> SubmitErasedResultAsync(VelratoErasedResultSubmission submission) =>
        (await CallAsync<object>("erase-result", submission)).Success;

    private async Task<(bool Success, T? Data)> CallAsync<T>(string call, object? data = null)
    {
        Errors.Clear();
        try
        {
            var request = new { _config.SectionId, _config.SectionKey, Data = data };
            using var response = await _httpClient.PostAsJsonAsync(
                new Uri(new Uri(_config.ApiBaseUrl), call), request, JsonOptions);
            var reply = await response.Content.ReadFromJsonAsync<ApiReply<T>>(JsonOptions);
            LastMessage = reply?.Message ?? string.Empty;
            if (response.IsSuccessStatusCode && reply is { Success: true })
                return (true, reply.Data);

            Errors.Add(string.IsNullOrEmpty(reply?.Message)
                ? $"{call}: HTTP {(int)response.StatusCode}"
                : reply.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException)
        {
            Errors.Add($"{call}: {ex.Message}");
        }
        return (false, default);
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }

    private sealed record ApiReply<T>(bool Success, string? Message, T? Data);
}
