namespace Melteria.Management.LocalizationText;

/// <summary>Whose override a text is: the host's (every tenant) or the current tenant's.</summary>
public enum LocalizationTextScope
{
    Host = 0,
    Tenant = 1
}
