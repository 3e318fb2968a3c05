namespace Melteria.Management.EventArgs;

/// <summary>The tenant-wide distribution configuration, overwritten as a whole.</summary>
public class DistributionSettingsUpdatedEto
{
    public Guid? TenantId { get; set; }
    public bool Enabled { get; set; }
    public int? DefaultTatHours { get; set; }
    public string HuntGroupUserIds { get; set; }
}

/// <summary>A user's RIS preferences (setting name -> value).</summary>
public class RisUserPreferencesUpdatedEto
{
    public Guid UserId { get; set; }
    public Dictionary<string, string> Preferences { get; set; } = new();
}

/// <summary>A user's PACS preferences (setting name -> value).</summary>
public class UserPreferencesUpdatedEto
{
    public Guid UserId { get; set; }
    public Dictionary<string, string> Preferences { get; set; } = new();
}

/// <summary>A user's saved state of the studies grid.</summary>
public class StudiesGridStateUpdatedEto
{
    public Guid UserId { get; set; }
    public string StudiesGridState { get; set; }
}
