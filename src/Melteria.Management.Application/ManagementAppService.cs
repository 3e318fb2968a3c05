/*
 * Base class for this module's application services, binding their localizer to
 * ManagementResource.
 */
using Melteria.Management.Localization;
using Volo.Abp.Application.Services;

namespace Melteria.Management;

public abstract class ManagementAppService : ApplicationService
{
    protected ManagementAppService()
    {
        LocalizationResource = typeof(ManagementResource);
    }
}
