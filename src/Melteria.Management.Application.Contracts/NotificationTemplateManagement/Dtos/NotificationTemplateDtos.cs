/*
 * Notification template shapes. A template is identified by its name and handler type, and carries
 * plain content, optional HTML content, an active flag and a version. It appears as a full DTO, as
 * a list DTO, and grouped under its defined notification. Other shapes carry the create-or-update
 * payload, a preview of content sent with sample data, the placeholders a template may use, and
 * saved past versions.
 */
using Dignite.Abp.Notifications;

namespace Melteria.Management.NotificationTemplateManagement.Dtos;

public class NotificationTemplateDto
{
    public Guid Id { get; set; }
    public string TemplateName { get; set; }
    public string NotificationDefinition { get; set; }
    public string NotificationType { get; set; }
    public NotificationHandlerType HandlerType { get; set; }
    public string TemplateContent { get; set; }
    public string TemplateContentHtml { get; set; }
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Differs from the full DTO by leaving out NotificationType and adding HasHtmlContent.
/// </summary>
public class NotificationTemplateListDto
{
    public Guid Id { get; set; }
    public string TemplateName { get; set; }
    public string NotificationDefinition { get; set; }
    public NotificationHandlerType HandlerType { get; set; }
    public string TemplateContent { get; set; }
    public string TemplateContentHtml { get; set; }
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public DateTime CreationTime { get; set; }
    public bool HasHtmlContent { get; set; }
}

/// <summary>A defined notification with its template per handler type.</summary>
public class NotificationTemplateGroupedDto
{
    public string NotificationName { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public NotificationHandlerType[] SupportedHandlerTypes { get; set; } = [];
    /// <summary>
    /// A dictionary keyed by handler type, so a group holds at most one template per handler type.
    /// </summary>
    public Dictionary<NotificationHandlerType, NotificationTemplateListDto> Templates { get; set; } = new();
}

public class CreateOrUpdateTemplateDto
{
    public string TemplateName { get; set; }
    public string NotificationDefinition { get; set; }
    public NotificationHandlerType HandlerType { get; set; }
    public string TemplateContent { get; set; }
    public string TemplateContentHtml { get; set; }
    /// <summary>
    /// Defaults to true, so a payload that omits IsActive makes an active template.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Takes the content itself rather than a template id, so the content need not be saved first.
/// SampleData has no default and may be null.
/// </summary>
public class TemplatePreviewRequestDto
{
    public NotificationHandlerType HandlerType { get; set; }
    public string TemplateContent { get; set; }
    public string TemplateContentHtml { get; set; }
    public Dictionary<string, object> SampleData { get; set; }
}

public class TemplatePreviewResultDto
{
    public string RenderedContent { get; set; }
    public string RenderedContentHtml { get; set; }
    public bool HasErrors { get; set; }
    public List<string> Errors { get; set; } = new();
}

public class PlaceholderInfoDto
{
    public string Key { get; set; }
    public string Description { get; set; }
    public string Source { get; set; }
    public string DataType { get; set; }
    public string SampleValue { get; set; }
    /// <summary>
    /// Unlike the other arrays here, this has no default and stays null unless set.
    /// </summary>
    public NotificationHandlerType[] AvailableForHandlers { get; set; }
}

public class NotificationTemplateHistoryDto
{
    public Guid Id { get; set; }
    public Guid TemplateId { get; set; }
    public string TemplateName { get; set; }
    public NotificationHandlerType HandlerType { get; set; }
    public int Version { get; set; }
    public string TemplateContent { get; set; }
    public string TemplateContentHtml { get; set; }
    public Guid? CreatorId { get; set; }
    public string CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
}
