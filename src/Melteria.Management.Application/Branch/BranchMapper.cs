/*
 * Extension methods turn branch entities into BranchDto and build filter, create and update
 * argument objects from API input DTOs or incoming branch event objects, copying matching fields
 * one to one.
 */
using Melteria.Management.Args.Branch;
using Melteria.Management.EventArgs;

namespace Melteria.Management.Branch;

public static class BranchMapper
{

    public static BranchDto ToBranchDto(this BranchEntity source)
    {
        return new BranchDto(source.Id, source.Code, source.Name, source.IsActive);
    }

    public static BranchCreateFilteredQueryArgs ToBranchCreateFilteredQueryArgs(this BranchGetListDto source)
    {
        return new BranchCreateFilteredQueryArgs
        {
            Code = source.Code,
            Name = source.Name,
            IsActive = source.IsActive,
        };
    }

    public static UpdateBranchArgs ToUpdateBranchArgs(this CreateUpdateBranchDto source)
    {
        return new UpdateBranchArgs
        {
            Code = source.Code,
            Name = source.Name,
            IsActive = source.IsActive
        };
    }
    /// <summary>
    /// IsActive is not assigned, so args built from an update event keep that property's default
    /// value.
    /// </summary>
    public static UpdateBranchArgs ToUpdateBranchArgs(this PacsBranchUpdatedEto source)
    {
        return new UpdateBranchArgs
        {
            Code = source.Code,
            Name = source.Name,
        };
    }

    /// <summary>
    /// The id comes from the caller rather than the DTO, which lets the service supply a freshly
    /// generated key.
    /// </summary>
    public static CreateBranchArgs ToCreateBranchArgs(this CreateUpdateBranchDto source, Guid id)
    {
        return new CreateBranchArgs
        {
            Id = id,
            Code = source.Code,
            Name = source.Name,
            IsActive = source.IsActive,
        };
    }

    /// <summary>
    /// An update event still yields create args, taking the event's BranchId as Id and setting
    /// IsActive to true whatever the event contains.
    /// </summary>
    public static CreateBranchArgs ToCreateBranchArgs(this PacsBranchUpdatedEto source)
    {
        return new CreateBranchArgs
        {
            Id = source.BranchId,
            Code = source.Code,
            Name = source.Name,


            IsActive = true

        };
    }
    public static CreateBranchArgs ToCreateBranchArgs(this PacsBranchCreatedEto source)
    {
        return new CreateBranchArgs
        {
            Id = source.BranchId,
            Code = source.Code,
            Name = source.Name,


            IsActive = true

        };
    }


}
