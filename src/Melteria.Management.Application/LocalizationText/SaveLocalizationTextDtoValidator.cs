/*
 * Checks a save request with FluentValidation. The resource name, culture name, key and value must
 * each be non-empty. Each failure message is localized from the shared cannot-be-empty error code,
 * with the property name and the entity name as arguments.
 */
using FluentValidation;
using Melteria.Management.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Validation;

namespace Melteria.Management.LocalizationText;

public sealed class SaveLocalizationTextDtoValidator : AbstractValidator<SaveLocalizationTextDto>
{
    public SaveLocalizationTextDtoValidator(IStringLocalizer<ManagementResource> localizer)
    {
        RuleFor(c => c.ResourceName)
            .NotEmpty()
            .WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, nameof(SaveLocalizationTextDto.ResourceName), nameof(Domain.LocalizationText.LocalizationText)])
            .WithName("ResourceName");

        RuleFor(c => c.CultureName)
            .NotEmpty()
            .WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, nameof(SaveLocalizationTextDto.CultureName), nameof(Domain.LocalizationText.LocalizationText)])
            .WithName("CultureName");

        RuleFor(c => c.Key)
            .NotEmpty()
            .WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, nameof(SaveLocalizationTextDto.Key), nameof(Domain.LocalizationText.LocalizationText)])
            .WithName("Key");

        // NotEmpty also rejects whitespace-only text, so an override can never be saved as blank;
        // the value is capped at 4096 characters.
        RuleFor(c => c.Value)
            .NotEmpty()
            .WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, nameof(SaveLocalizationTextDto.Value), nameof(Domain.LocalizationText.LocalizationText)])
            .WithName("Value")
            .MaximumLength(4096);
    }
}
