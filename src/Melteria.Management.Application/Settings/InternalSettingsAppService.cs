/*
 * Returns integration values stored in ABP settings, and only to backend service clients. GetAsync
 * first runs the caller check, which throws AbpAuthorizationException before any setting is read.
 * It then resolves five settings one after another through GetOrNullAsync. A caller passes the
 * check only with a client-credentials token whose client id is listed under AllowedClientIdsKey
 * in configuration.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Auditing;
using Volo.Abp.Authorization;
using Volo.Abp.Clients;

namespace Melteria.Management.Settings;

/// <summary>
/// Internal-only settings facade consumed by backend service clients.
/// Not exposed to end users: every method enforces a client allowlist via
/// <see cref="CheckCallerIsAllowedServiceClient"/>.
///
/// Resolved values:
///   * <c>Pacs.DicomEngineInternalApiKey</c>
///   * <c>Pacs.DicomAuthBaseUrl</c> / <c>Pacs.DicomAuthUsername</c> /
///     <c>Pacs.DicomAuthPassword</c>
///   * <c>Ai.AuthToken</c>
///
/// Allowlist configuration (appsettings.json):
///   "InternalSettings": {
///     "AllowedClientIds": [ "Melteria_DicomEngine" ]
///   }
/// </summary>
[Authorize]
[DisableAuditing]
public class InternalSettingsAppService : ManagementAppService, IInternalSettingsAppService
{
    /// <summary>
    /// Configuration path to a string array of client ids. If the array is missing or empty, every
    /// call fails the caller check.
    /// </summary>
    public const string AllowedClientIdsKey = "InternalSettings:AllowedClientIds";

    private readonly ICurrentClient _currentClient;
    private readonly IConfiguration _configuration;

    public InternalSettingsAppService(
        ICurrentClient currentClient,
        IConfiguration configuration)
    {
        _currentClient = currentClient;
        _configuration = configuration;
    }

    public async Task<InternalSettingsDto> GetAsync()
    {
        CheckCallerIsAllowedServiceClient();

        return new InternalSettingsDto
        {
            DicomEngineInternalApiKey = await GetOrNullAsync("Pacs.DicomEngineInternalApiKey"),
            DicomAuthBaseUrl          = await GetOrNullAsync("Pacs.DicomAuthBaseUrl"),
            DicomAuthUsername         = await GetOrNullAsync("Pacs.DicomAuthUsername"),
            DicomAuthPassword         = await GetOrNullAsync("Pacs.DicomAuthPassword"),
            AiAuthToken               = await GetOrNullAsync("Ai.AuthToken"),
        };
    }

    private void CheckCallerIsAllowedServiceClient()
    {
        // Client-credentials tokens carry no user, so CurrentUser stays
        // anonymous and CurrentClient.Id identifies the caller.
        var clientId = _currentClient.Id;

        // A token that carries a user is refused even when its client is on the allowlist, and so
        // is a token with a blank client id.
        if (CurrentUser.IsAuthenticated || string.IsNullOrWhiteSpace(clientId))
        {
            throw new AbpAuthorizationException();
        }

        var allowedClientIds = _configuration
            .GetSection(AllowedClientIdsKey)
            .Get<string[]>();

        // The comparison is ordinal, so case must match exactly: "Melteria_DicomEngine" passes and
        // "melteria_dicomengine" does not.
        if (allowedClientIds == null ||
            allowedClientIds.Length == 0 ||
            !allowedClientIds.Contains(clientId, System.StringComparer.Ordinal))
        {
            throw new AbpAuthorizationException();
        }
    }

    private async Task<string> GetOrNullAsync(string name)
    {
        var value = await SettingProvider.GetOrNullAsync(name);
        // Empty strings become null, so the DTO reports a blank setting the same way as an unset
        // one.
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
