namespace Melteria.Management;

/// <summary>Localization keys of the domain errors; each takes its arguments in the order written.</summary>
public static class ManagementDomainErrorCodes
{
    /// <summary>"{0} already exists: {1}" (entity, detail).</summary>
    public const string AlreadyExists = "ErrorCode:Management:410";

    /// <summary>"{0} of {1} cannot be empty" (field, entity).</summary>
    public const string CannotBeEmpty = "ErrorCode:Management:412";

    /// <summary>"{0} not found: {1}" (entity, key).</summary>
    public const string NotFound = "ErrorCode:Management:414";
}
