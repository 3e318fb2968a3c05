/*
 * Insurer user shapes: a read record that joins the identity user with its provider's name, a list
 * query, and separate create and update payloads.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.InsurerUser;

public record InsurerUserDto(
    Guid Id,
    Guid IdentityUserId,
    Guid ProviderId,
    string ProviderName,
    string UserName,
    string Name,
    string Email,
    bool IsActive,
    DateTime CreationTime);

/// <summary>
/// Derives from the paged request only, so it carries no sorting field.
/// </summary>
public class InsurerUserGetListDto : PagedResultRequestDto
{
    /// <summary>Part of the user name or the name.</summary>
    public string Filter { get; set; }
    public Guid? ProviderId { get; set; }
    public bool? IsActive { get; set; }
}

public class CreateInsurerUserDto
{
    public Guid ProviderId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
}

/// <summary>
/// Lacks ProviderId and UserName, so an update cannot change either.
/// </summary>
public class UpdateInsurerUserDto
{
    public string Name { get; set; }

    /// <summary>Unchanged when empty.</summary>
    public string Email { get; set; }

    /// <summary>Unchanged when empty.</summary>
    public string Password { get; set; }
}
