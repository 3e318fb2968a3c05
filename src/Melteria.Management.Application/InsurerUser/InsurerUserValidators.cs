/*
 * FluentValidation rules for the create and update DTOs, rejecting empty required fields with a
 * localized message that names the field and the InsurerUser entity, and capping lengths.
 */
using FluentValidation;
using Melteria.Management.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Identity;

namespace Melteria.Management.InsurerUser;

public sealed class CreateInsurerUserDtoValidator : AbstractValidator<CreateInsurerUserDto>
{
    public CreateInsurerUserDtoValidator(IStringLocalizer<ManagementResource> localizer)
    {
        // NotEmpty on the id rejects the all-zero Guid.
        RuleFor(x => x.ProviderId).NotEmpty().WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "ProviderId", "InsurerUser"]);
        RuleFor(x => x.UserName).NotEmpty().WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "UserName", "InsurerUser"]).MaximumLength(IdentityUserConsts.MaxUserNameLength);
        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "Name", "InsurerUser"]).MaximumLength(256);
        RuleFor(x => x.Password).NotEmpty().WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "Password", "InsurerUser"]);
        // Email is optional and only length-checked; a blank value makes CreateAsync use a
        // placeholder address.
        RuleFor(x => x.Email).MaximumLength(IdentityUserConsts.MaxEmailLength);
    }
}

/// <summary>
/// Password is not required on update, because UpdateAsync changes the password only when one is
/// given.
/// </summary>
public sealed class UpdateInsurerUserDtoValidator : AbstractValidator<UpdateInsurerUserDto>
{
    public UpdateInsurerUserDtoValidator(IStringLocalizer<ManagementResource> localizer)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "Name", "InsurerUser"]).MaximumLength(256);
        RuleFor(x => x.Email).MaximumLength(IdentityUserConsts.MaxEmailLength);
    }
}
