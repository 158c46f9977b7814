namespace Selmeza.Contracts;

/// <summary>
/// One round of profile sync: the local edits since the last push go up, and the account's
/// changes after the Since cursor come back.
/// </summary>
public sealed class ProfileSyncRequest
{
    public AgeDeclaration? Age { get; set; }
    public long Since { get; set; }
    public string? DisplayName { get; set; }
    public long DisplayNameUpdatedAt { get; set; }
    public List<string> CompletedTutorials { get; set; } = [];
    public List<SyncedChart> Charts { get; set; } = [];
}

public sealed class ProfileSyncResponse
{
    public AgeDeclaration? Age { get; set; }
    /// <summary>The server position to send as Since next time.</summary>
    public long Cursor { get; set; }
    public string? DisplayName { get; set; }
    public long DisplayNameUpdatedAt { get; set; }
    public List<string> CompletedTutorials { get; set; } = [];
    public List<SyncedChart> Charts { get; set; } = [];
}

/// <summary>A saved chart, or with Deleted set the record that it was removed.</summary>
public sealed class SyncedChart
{
    public string Id { get; set; } = "";
    public long UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    public string Name { get; set; } = "";
    public string Intro { get; set; } = "";
    public int FactionCount { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Text { get; set; } = "";
}
