/*
 * Models a patient as a fully audited, multi-tenant aggregate root that holds a gender, a birth
 * date and an owned address value object with a city name. The public constructor sets all of
 * these at once and can backdate the audit creation time. TenantId and CityName have protected
 * setters, so outside code can fix them only through the constructors.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.Patient;

public class PatientEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    protected PatientEntity() { }

    /// <param name="creationTime">When the patient was registered; left to the database context (now) when null.</param>
    public PatientEntity(Guid id, Guid? tenantId, Gender gender, DateTime dateOfBirth, AddressValueObject address,
        DateTime? creationTime = null) : base(id)
    {
        TenantId = tenantId;
        Gender = gender;
        DateOfBirth = dateOfBirth;
        Address = address;
        if (creationTime.HasValue)
        {
            CreationTime = creationTime.Value;
        }
    }

    public virtual Guid? TenantId { get; protected set; }
    public virtual Gender Gender { get; set; }
    public virtual DateTime DateOfBirth { get; set; }
    public virtual AddressValueObject Address { get; set; }
}

public enum Gender
{
    /// <summary>
    /// The explicit numbers keep each gender's value fixed even if the members are reordered.
    /// </summary>
    Male = 0,
    Female = 1
}

/// <summary>The patient's address, owned by the patient.</summary>
public class AddressValueObject
{
    protected AddressValueObject() { }

    public AddressValueObject(string cityName)
    {
        CityName = cityName;
    }

    public virtual string? CityName { get; protected set; }
}
