namespace Melteria.Management.Pin;

/// <summary>What a confirmation token, issued after a PIN verification, is bound to.</summary>
public class PinConfirmationToken
{
    public const int MaxPurposeLength = 64;

    public Guid UserId { get; set; }
    public Guid? TenantId { get; set; }
    public string Purpose { get; set; }
    public int PinVersion { get; set; }
    public DateTime ExpiresAt { get; set; }

    /// <summary>A purpose is 1 to 64 letters, digits, '.', '_' or '-'.</summary>
    public static bool IsValidPurpose(string purpose)
    {
        return !string.IsNullOrEmpty(purpose)
               && purpose.Length <= MaxPurposeLength
               && purpose.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');
    }
}
