/*
 * Branch data shapes: the read record, a paged and sorted list query with optional filters, and
 * one payload for both create and update.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Management.Branch;

public record BranchDto(Guid Id, string Code, string Name, bool IsActive);

public class BranchGetListDto : PagedAndSortedResultRequestDto
{
    public string Code { get; set; }
    public string Name { get; set; }
    public bool? IsActive { get; set; }
}

public class CreateUpdateBranchDto
{
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsActive { get; set; }
}
