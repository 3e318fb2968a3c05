/*
 * The EF Core model is built in a fixed order: ABP base conventions first, then the framework and
 * library modules' own tables, then the local mappings for management, masterdata and user
 * management entities. The extension methods set table names, column lengths, indexes and owned
 * types. Entities without a DbSet here are part of the model only through their builder.Entity
 * calls.
 */
using AbpExt.BranchAuthorityManagement;
using AbpExt.WhatsApp;
using Dignite.Abp.NotificationCenter;
using Melteria.Management.Branch;
using Melteria.Management.InsurerUser;
using Melteria.Management.NotificationConfiguration;
using Melteria.Management.Platform;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.CoveragePlanService;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Provider;
using Melteria.Masterdata.Service;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.ReferringPhysician;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;
using LocalizationTextEntity = Melteria.Management.Domain.LocalizationText.LocalizationText;

namespace Melteria.Management.EntityFrameworkCore;

public class ManagementDbContext : AbpDbContext<ManagementDbContext>
{
    public DbSet<BranchEntity> Branches { get; set; }
    public DbSet<PlatformUserEntity> PlatformUsers { get; set; }
    public DbSet<InsurerUserEntity> InsurerUsers { get; set; }
    public DbSet<LocalizationTextEntity> LocalizationTexts { get; set; }
    public DbSet<NotificationConfigurationEntity> NotificationConfigurations { get; set; }

    public ManagementDbContext(DbContextOptions<ManagementDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This must run first so ABP's conventions are in place before the tables below are
        // mapped.
        base.OnModelCreating(builder);

        // Each call adds that module's own tables and mappings to this same context.
        builder.ConfigureIdentity();
        builder.ConfigureSettingManagement();
        builder.ConfigureTenantManagement();
        builder.ConfigurePermissionManagement();
        builder.ConfigureNotificationCenter();
        builder.ConfigureWhatsApp();
        builder.ConfigureBranchAuthority();

        // The local mappings come after the modules, so they can rely on the module types already
        // being configured.
        builder.ConfigureManagement();
        builder.ConfigureMasterdata();
        builder.ConfigureUserManagement();
    }
}

public static class ManagementDbContextModelCreatingExtensions
{
    public static void ConfigureManagement(this ModelBuilder builder)
    {
        builder.Entity<BranchEntity>(b =>
        {
            b.ToTable("Branches");
            b.Property(x => x.Code).IsRequired().HasMaxLength(64);
            b.Property(x => x.Name).IsRequired().HasMaxLength(256);
            // The index on tenant and code is not unique, so two branches of one tenant may share
            // a code.
            b.HasIndex(x => new { x.TenantId, x.Code });
        });

        builder.Entity<PlatformUserEntity>(b =>
        {
            b.ToTable("PlatformUsers");
            // Lengths follow the identity user constants, so values copied from an identity user
            // fit.
            b.Property(x => x.UserName).HasMaxLength(IdentityUserConsts.MaxUserNameLength);
            b.Property(x => x.Email).HasMaxLength(IdentityUserConsts.MaxEmailLength);
            b.Property(x => x.PhoneNumber).HasMaxLength(IdentityUserConsts.MaxPhoneNumberLength);
            // The password gets no column.
            b.Ignore(x => x.Password);
            b.HasIndex(x => x.UserId);
            // The owned roles get their own table, joined by the shadow foreign key
            // PlatformUserEntityId. A shadow int Id serves as the key, since the value object has
            // none.
            b.OwnsMany(x => x.UserBranchRoles, r =>
            {
                r.ToTable("PlatformUserBranchRoles");
                r.WithOwner().HasForeignKey("PlatformUserEntityId");
                r.Property<int>("Id");
                r.HasKey("Id");
            });
            // UserBranchRoles has no setter, so EF Core reads and writes the private list
            // directly.
            b.Navigation(x => x.UserBranchRoles).UsePropertyAccessMode(PropertyAccessMode.Field);
        });

        builder.Entity<InsurerUserEntity>(b =>
        {
            b.ToTable("InsurerUsers");
            // The user name is required here but not for platform users.
            b.Property(x => x.UserName).IsRequired().HasMaxLength(IdentityUserConsts.MaxUserNameLength);
            b.Property(x => x.Name).HasMaxLength(256);
            b.Property(x => x.Email).HasMaxLength(IdentityUserConsts.MaxEmailLength);
            b.Property(x => x.ProviderName).HasMaxLength(256);
            b.HasIndex(x => x.ProviderId);
            b.HasIndex(x => x.IdentityUserId);
        });

        builder.Entity<LocalizationTextEntity>(b =>
        {
            b.ToTable("LocalizationTexts");
            b.Property(x => x.ResourceName).IsRequired().HasMaxLength(128);
            b.Property(x => x.CultureName).IsRequired().HasMaxLength(16);
            b.Property(x => x.Key).IsRequired().HasMaxLength(512);
            b.Property(x => x.Value).IsRequired().HasMaxLength(4096);
            // Without AreNullsDistinct(false), PostgreSQL would treat rows with a null tenant as
            // distinct, so two host texts with the same resource, culture and key could both be
            // stored. With it, the second insert is rejected.
            b.HasIndex(x => new { x.TenantId, x.ResourceName, x.CultureName, x.Key }).IsUnique().AreNullsDistinct(false);
        });

        builder.Entity<NotificationConfigurationEntity>(b =>
        {
            b.ToTable("NotificationConfigurations");
            b.Property(x => x.NotificationName).IsRequired().HasMaxLength(128);
            // Not unique: several configurations may exist for one notification name in a tenant.
            b.HasIndex(x => new { x.TenantId, x.NotificationName });
        });
    }

    public static void ConfigureMasterdata(this ModelBuilder builder)
    {
        // Mapped by convention, with only the table name set.
        builder.Entity<ProviderEntity>(b => b.ToTable("Providers"));
        builder.Entity<CoveragePlanEntity>(b =>
        {
            b.ToTable("CoveragePlans");
            // Without its own table, the owned provider is stored as columns of CoveragePlans,
            // named like InsuranceProvider_InsuranceProviderName.
            b.OwnsOne(x => x.InsuranceProvider);
        });
        builder.Entity<CoveragePlanServiceEntity>(b => b.ToTable("CoveragePlanServices"));
        builder.Entity<ModalityEntity>(b =>
        {
            b.ToTable("Modalities");
            // Branch and Group are both stored as columns in the Modalities table.
            b.OwnsOne(x => x.Branch);
            b.OwnsOne(x => x.Group);
        });
        builder.Entity<ServiceEntity>(b =>
        {
            b.ToTable("Services");
            b.OwnsOne(x => x.ServiceGroup);
        });
    }

    public static void ConfigureUserManagement(this ModelBuilder builder)
    {
        builder.Entity<PatientEntity>(b =>
        {
            b.ToTable("Patients");
            // The address is stored as columns of the Patients table.
            b.OwnsOne(x => x.Address);
        });
        builder.Entity<PerformingPhysicianEntity>(b =>
        {
            b.ToTable("PerformingPhysicians");
            // Each modality group calculation must belong to a physician, through the required
            // shadow column PerformingPhysicianId.
            b.HasMany(x => x.ModalityGroups).WithOne().HasForeignKey("PerformingPhysicianId").IsRequired();
        });
        builder.Entity<PerformingPhysicianModalityGroupCalculationEntity>(b =>
        {
            b.ToTable("PerformingPhysicianModalityGroupCalculations");
            // The owned groups live in their own table, keyed by a shadow int Id and linked by the
            // shadow CalculationId.
            b.OwnsMany(x => x.ModalityGroups, g =>
            {
                g.ToTable("PerformingPhysicianModalityGroups");
                g.WithOwner().HasForeignKey("CalculationId");
                g.Property<int>("Id");
                g.HasKey("Id");
            });
        });
        builder.Entity<ReferringPhysicianEntity>(b => b.ToTable("ReferringPhysicians"));
    }
}
