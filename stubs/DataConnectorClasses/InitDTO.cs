// Stand-in for Bridge Systems' Data Connector DTO library (BridgeSystems.Bridgemate.DataConnectorClasses),
// which no package registry serves. It holds only the members GardeVio calls, written from those callers.
using System.Text.Json.Serialization;

namespace BridgeSystems.Bridgemate.DataConnectorClasses.SharedDTO;

/// <summary>
/// The whole event sent to the Data Connector on initialize. One with no sessions clears it.
/// </summary>
public class InitDTO
{
    public int Commands { get; set; }
    public string EventGuid { get; set; } = string.Empty;
    public SessionDTO[] Sessions { get; set; } = [];
    public PlayerDataDTO[] PlayerData { get; set; } = [];
    public ParticipationDTO[] Participations { get; set; } = [];
    public HandrecordDTO[] Handrecords { get; set; } = [];

    [JsonIgnore]
    public List<string> ValidationMessages { get; private set; } = [];

    /// <summary>
    /// Checks that every part refers to something the event holds; fills ValidationMessages with
    /// one line a fault and returns true when there is none.
    /// </summary>
    public bool Validate()
    {
        ValidationMessages = [];
        var sections = Sessions.SelectMany(s => s.ScoringGroups).SelectMany(g => g.Sections).ToList();

        foreach (var session in Sessions.Where(s => s.ScoringGroups.Length == 0))
            ValidationMessages.Add($"Session '{session.Name}' has no scoring groups");

        foreach (var section in sections.Where(s => s.Tables.Length == 0))
            ValidationMessages.Add($"Section {section.Letters} has no tables");

        var tables = sections
            .SelectMany(s => s.Tables.Select(t => (s.Letters, t.TableNumber)))
            .ToHashSet();
        var players = PlayerData.Select(p => p.PlayerNumber).ToHashSet();
        foreach (var participation in Participations)
        {
            if (!tables.Contains((participation.SectionLetters, participation.TableNumber)))
                ValidationMessages.Add($"Participation of player {participation.PlayerNumber}: section " +
                    $"{participation.SectionLetters} has no table {participation.TableNumber}");
            if (!players.Contains(participation.PlayerNumber))
                ValidationMessages.Add($"Participation of player {participation.PlayerNumber}: not in player data");
        }

        foreach (var handrecord in Handrecords.Where(h => sections.All(s => s.Letters != h.SectionLetters)))
            ValidationMessages.Add($"Hand record of board {handrecord.BoardNumber}: no section {handrecord.SectionLetters}");

        return ValidationMessages.Count == 0;
    }
}
