/*
 * An AutoMapper profile for the application layer, with no mappings declared.
 */
using AutoMapper;

namespace Melteria.Management;

public class ManagementApplicationAutoMapperProfile : Profile
{
    public ManagementApplicationAutoMapperProfile()
    {
    }
}
