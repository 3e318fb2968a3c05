/*
 * Contract of notification template management. A template is reached either by its name and
 * handler type or by its id. Create and update share one call, and preview renders content sent in
 * the request. History lists the saved versions, and RestoreVersion takes one of them by history
 * id and returns a template.
 */
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationTemplateManagement.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Management.NotificationTemplateManagement;

public interface INotificationTemplateAppService : IApplicationService
{
    Task<List<NotificationTemplateGroupedDto>> GetAllTemplatesGroupedAsync();
    Task<List<NotificationTemplateListDto>> GetAllTemplatesAsync();
    Task<NotificationTemplateDto> GetTemplateAsync(string templateName, NotificationHandlerType handlerType);
    Task<NotificationTemplateDto> GetTemplateByIdAsync(Guid id);
    Task<NotificationTemplateDto> CreateOrUpdateTemplateAsync(CreateOrUpdateTemplateDto input);
    Task DeleteTemplateAsync(string templateName, NotificationHandlerType handlerType);
    Task DeleteTemplateByIdAsync(Guid id);
    Task<TemplatePreviewResultDto> PreviewTemplateAsync(TemplatePreviewRequestDto input);
    Task<List<PlaceholderInfoDto>> GetAvailablePlaceholdersAsync(string notificationName, NotificationHandlerType handlerType);
    Task<List<NotificationTemplateHistoryDto>> GetTemplateHistoryAsync(string templateName, NotificationHandlerType handlerType);
    Task<NotificationTemplateDto> RestoreVersionAsync(Guid historyId);
}
