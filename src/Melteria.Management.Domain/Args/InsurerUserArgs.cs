/*
 * Input of InsurerUserEntity.Create, which trims UserName, Name and Email, turns a blank Email
 * into null and makes the user active.
 */
namespace Melteria.Management.Args.InsurerUser;

public class CreateInsurerUserArgs
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid IdentityUserId { get; set; }
    public Guid ProviderId { get; set; }
    public string ProviderName { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
}
