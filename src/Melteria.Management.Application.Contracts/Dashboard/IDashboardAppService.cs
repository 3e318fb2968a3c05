/*
 * Contract for fetching all dashboard figures in one call.
 */
using Volo.Abp.Application.Services;

namespace Melteria.Management.Dashboard;

public interface IDashboardAppService : IApplicationService
{
    Task<DashboardDataDto> GetDashboardDataAsync();
}
