/*
 * Contract of PIN confirmation: read PIN status, verify a PIN, validate a confirmation token, and
 * reset the PIN of a given user.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Management.Pin;

public interface IPinAppService : IApplicationService
{
    Task<ResultDto<PinStatusDto>> GetStatusAsync();
    Task<ResultDto<PinVerificationResultDto>> VerifyAsync(PinVerifyDto input);
    Task<ResultDto<bool>> ValidateConfirmationAsync(PinConfirmationValidateDto input);
    Task<ResultDto<bool>> ResetAsync(Guid userId);
}
