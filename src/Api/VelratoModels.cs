namespace GardeVio.Api;

/// <summary>Where and as which section the communicator talks to the VELRATO API.</summary>
public class VelratoSectionConfiguration
{
    public string SectionId { get; set; } = string.Empty;
    public string SectionKey { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = string.Empty;
}

public class VelratoValidationResponse
{
    public string SectionLetter { get; set; } = string.Empty;
    public string EventName { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    /// <summary>"entry" while results are being entered.</summary>
    public string SectionState { get; set; } = string.Empty;
}

public class VelratoPlayerData
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public int PairNumber { get; set; }
    /// <summary>"N", "E", "S" or "W": the player's seat in round 1.</summary>
    public string Seat { get; set; } = string.Empty;
}

public class VelratoMovementData
{
    /// <summary>"PAIRS" or "TEAMS"; may be missing.</summary>
    public string? GameType { get; set; }
    /// <summary>For example "MATCHPOINTS"; may be missing.</summary>
    public string? ScoringMethod { get; set; }
    public int? Winners { get; set; }
    public int? MissingPair { get; set; }
    public List<VelratoMovementRound> Rounds { get; set; } = [];
}

public class VelratoMovementRound
{
    public int RoundNumber { get; set; }
    public List<VelratoMovementTable> Tables { get; set; } = [];
}

public class VelratoMovementTable
{
    public int TableNumber { get; set; }
    public int NorthSouthPair { get; set; }
    public int EastWestPair { get; set; }
    public List<int> Boards { get; set; } = [];
}

public class VelratoHandRecord
{
    public int BoardNumber { get; set; }
    public string NorthSpades { get; set; } = string.Empty;
    public string NorthHearts { get; set; } = string.Empty;
    public string NorthDiamonds { get; set; } = string.Empty;
    public string NorthClubs { get; set; } = string.Empty;
    public string EastSpades { get; set; } = string.Empty;
    public string EastHearts { get; set; } = string.Empty;
    public string EastDiamonds { get; set; } = string.Empty;
    public string EastClubs { get; set; } = string.Empty;
    public string SouthSpades { get; set; } = string.Empty;
    public string SouthHearts { get; set; } = string.Empty;
    public string SouthDiamonds { get; set; } = string.Empty;
    public string SouthClubs { get; set; } = string.Empty;
    public string WestSpades { get; set; } = string.Empty;
    public string WestHearts { get; set; } = string.Empty;
    public string WestDiamonds { get; set; } = string.Empty;
    public string WestClubs { get; set; } = string.Empty;
    public bool HasDoubleDummy { get; set; }
    public int DdNorthClubs { get; set; }
    public int DdNorthDiamonds { get; set; }
    public int DdNorthHearts { get; set; }
    public int DdNorthSpades { get; set; }
    public int DdNorthNt { get; set; }
    public int DdEastClubs { get; set; }
    public int DdEastDiamonds { get; set; }
    public int DdEastHearts { get; set; }
    public int DdEastSpades { get; set; }
    public int DdEastNt { get; set; }
    public int DdSouthClubs { get; set; }
    public int DdSouthDiamonds { get; set; }
    public int DdSouthHearts { get; set; }
    public int DdSouthSpades { get; set; }
    public int DdSouthNt { get; set; }
    public int DdWestClubs { get; set; }
    public int DdWestDiamonds { get; set; }
    public int DdWestHearts { get; set; }
    public int DdWestSpades { get; set; }
    public int DdWestNt { get; set; }
}

public class VelratoResultSubmission
{
    public int Round { get; set; }
    public int Table { get; set; }
    public int NsPair { get; set; }
    public int EwPair { get; set; }
    public int Board { get; set; }
    /// <summary>For example "3NTX", "PASS", "NP" or an adjusted code such as "AP".</summary>
    public string Contract { get; set; } = string.Empty;
    public string Declarer { get; set; } = string.Empty;
    /// <summary>Tricks relative to the contract: +1 for one overtrick, -1 for one down.</summary>
    public int Tricks { get; set; }
    public string Lead { get; set; } = string.Empty;
}

public class VelratoErasedResultSubmission
{
    public int Round { get; set; }
    public int Table { get; set; }
    public int Board { get; set; }
    public int NsPair { get; set; }
    public int EwPair { get; set; }
}

public class VelratoRetrievedResult
{
    public int Round { get; set; }
    public int Table { get; set; }
    public int Board { get; set; }
    public int NsPair { get; set; }
    public int EwPair { get; set; }
    public string? Contract { get; set; }
    public string? Declarer { get; set; }
    public int Tricks { get; set; }
    public string? Lead { get; set; }
}

/// <summary>The answer to a batch of results.</summary>
public class VelratoBatchSubmitResponse
{
    /// <summary>How many results the website took.</summary>
    public int Accepted { get; set; }
}
