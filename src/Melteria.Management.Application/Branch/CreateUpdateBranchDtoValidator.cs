/*
 * FluentValidation rules for the branch payload: Code and Name fail when null, empty or
 * whitespace, each with a localized message.
 */
using FluentValidation;
using Melteria.Management.Localization;
using Microsoft.Extensions.Localization;

namespace Melteria.Management.Branch;
public sealed class CreateUpdateBranchDtoValidator : AbstractValidator<CreateUpdateBranchDto>
{
    public CreateUpdateBranchDtoValidator(IStringLocalizer<ManagementResource> localizer)
    {
        // The localizer fills the CannotBeEmpty text with the field and entity names, here Code
        // and Branch.
        RuleFor(c => c.Code)
            .NotEmpty()
            .WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "Code", "Branch"])
             .WithName("Code");



        RuleFor(c => c.Name)
.NotEmpty()
.WithMessage(localizer[ManagementDomainErrorCodes.CannotBeEmpty, "Name", "Branch"])
.WithName("Name");




    }
}
