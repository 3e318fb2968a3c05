/*
 * Validates input for updating a platform user, applying the same required, length-capped rules to
 * user name, email and phone number as creation does.
 */
using FluentValidation;
using Melteria.Management.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Identity;

namespace Melteria.Management.PlatformUser;

public class UpdatePlatformUserValidator : AbstractValidator<UpdatePlatformUserDto>
{
    public UpdatePlatformUserValidator(IStringLocalizer<ManagementResource> localizer)
    {
        RuleFor(x => x.UserName).NotEmpty()
            .MaximumLength(IdentityUserConsts.MaxUserNameLength)
            .WithName("UserName");

        RuleFor(x => x.Email).NotEmpty()
            .EmailAddress()
            .MaximumLength(IdentityUserConsts.MaxEmailLength)
            .WithName("Email");

        // Unlike the create rules, password is not validated; only these three fields are checked.
        RuleFor(x => x.PhoneNumber).NotEmpty()
            .MaximumLength(IdentityUserConsts.MaxPhoneNumberLength)
            .WithName("PhoneNumber");
    }
}
