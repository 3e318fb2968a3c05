/*
 * Contract that hands backend service clients the DICOM and AI connection settings: an API key, an
 * authentication base address with its user and password, and a token.
 */
using Volo.Abp.Application.Services;

namespace Melteria.Management.Settings;

/// <summary>Settings that allowed backend service clients read.</summary>
public interface IInternalSettingsAppService : IApplicationService
{
    Task<InternalSettingsDto> GetAsync();
}

public class InternalSettingsDto
{
    public string DicomEngineInternalApiKey { get; set; }
    public string DicomAuthBaseUrl { get; set; }
    public string DicomAuthUsername { get; set; }
    public string DicomAuthPassword { get; set; }
    public string AiAuthToken { get; set; }
}
