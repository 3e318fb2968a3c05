/*
 * Marker type naming the Management localization resource; ManagementDomainModule registers its
 * texts under it, and localizers are typed by it.
 */
using Volo.Abp.Localization;

namespace Melteria.Management.Localization;

[LocalizationResourceName("Management")]
public class ManagementResource;
