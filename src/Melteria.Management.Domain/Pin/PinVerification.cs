namespace Melteria.Management.Pin;

public enum PinVerificationStatus
{
    Success = 0,
    WrongPin = 1,
    LockedOut = 2,
    PinNotSet = 3
}

public class PinVerificationOutcome
{
    public PinVerificationStatus Status { get; set; }
    public int RemainingAttempts { get; set; }

    /// <summary>The user's PIN version when verified: a confirmation issued for it dies when the PIN is reset.</summary>
    public int PinVersion { get; set; }
}

public class PinStatus
{
    public bool IsEnabled { get; set; }
    public bool HasPin { get; set; }
    public bool IsLockedOut { get; set; }
    public int RemainingAttempts { get; set; }
}
