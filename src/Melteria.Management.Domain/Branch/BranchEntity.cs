/*
 * A tenant-scoped, audited, soft-deletable branch whose fields change only through the static
 * Create factory and Update, both fed from the branch args. No method here sets TenantId.
 */
using Melteria.Management.Args.Branch;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Management.Branch;

public class BranchEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Parameterless constructor for the ORM to materialize rows.
    /// </summary>
    protected BranchEntity() { }

    private BranchEntity(Guid id, string code, string name, bool isActive) : base(id)
    {
        Code = code;
        Name = name;
        IsActive = isActive;
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual string Name { get; protected set; }
    public virtual bool IsActive { get; protected set; }

    public static BranchEntity Create(CreateBranchArgs args)
    {
        return new BranchEntity(args.Id, args.Code, args.Name, args.IsActive);
    }

    public void Update(UpdateBranchArgs args)
    {
        Code = args.Code;
        Name = args.Name;
        // Example: stored IsActive true and args.IsActive null keeps true, while args.IsActive
        // false sets false. Code and Name are overwritten every time, even with null.
        IsActive = args.IsActive ?? IsActive;
    }
}
