/*
 * Contract for reading and overriding localization texts, each addressed by resource, culture and
 * key. Save takes that address with a scope and a value; Reset takes the address and scope alone.
 * Two lookups list the resource names and the cultures.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.LocalizationText;

public interface ILocalizationTextAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<LocalizationTextDto>>> GetListAsync(LocalizationTextGetListDto input);
    Task<ResultDto<LocalizationTextDto>> GetAsync(GetLocalizationTextDto input);
    Task<ResultDto<List<string>>> GetResourceNamesAsync();
    Task<ResultDto<List<LocalizationCultureDto>>> GetCulturesAsync();
    Task<ResultDto<LocalizationTextDto>> SaveAsync(SaveLocalizationTextDto input);
    Task<ResultDto> ResetAsync(ResetLocalizationTextDto input);
}
