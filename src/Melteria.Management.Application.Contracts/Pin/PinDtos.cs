namespace Melteria.Management.Pin;

public class PinStatusDto
{
    public bool IsEnabled { get; set; }
    public bool HasPin { get; set; }
    public bool IsLockedOut { get; set; }
    public int RemainingAttempts { get; set; }
}

public class PinVerifyDto
{
    public string Pin { get; set; }

    /// <summary>What the confirmation is for: letters, digits, '.', '_', '-' (at most 64).</summary>
    public string Purpose { get; set; }
}

public class PinVerificationResultDto
{
    public bool Succeeded { get; set; }
    public bool IsLockedOut { get; set; }
    public int RemainingAttempts { get; set; }

    /// <summary>Given on success: consumed once by ValidateConfirmation for the same purpose.</summary>
    public string ConfirmationToken { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class PinConfirmationValidateDto
{
    public string Token { get; set; }
    public string Purpose { get; set; }
}
