/*
 * Serves the management API for notification message templates. It lists templates per
 * notification definition, reads, creates, updates and deletes them, previews them with sample
 * data, lists placeholders, and keeps a restorable version history. A template is identified by
 * its template name plus its handler type, which is stored as the enum's name string, so lookups
 * convert NotificationHandlerType with ToString and mappings parse it back. Updates and restores
 * share one sequence: SaveHistoryAsync copies the current row into history, then the content
 * changes and Version is incremented. As a result, each history entry holds the content that
 * existed under that version number.
 */
using Dignite.Abp.NotificationCenter;
using Dignite.Abp.Notifications;
using Melteria.Management.NotificationTemplateManagement.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Users;

namespace Melteria.Management.NotificationTemplateManagement;

/// <summary>
/// The class-level policy applies to every public method. The Create, Update, Delete and
/// ViewHistory sub-policies are required in addition, some through attributes and some checked at
/// run time.
/// </summary>
[Authorize("Management.NotificationTemplateManagement")]
public class NotificationTemplateAppService : ManagementAppService, INotificationTemplateAppService
{
    private readonly INotificationTemplateRepository _templateRepository;
    /// <summary>
    /// Holds snapshots of templates taken before each update or restore, which
    /// GetTemplateHistoryAsync and RestoreVersionAsync read back.
    /// </summary>
    private readonly INotificationTemplateHistoryRepository _historyRepository;
    private readonly INotificationDefinitionManager _definitionManager;
    private readonly INotificationPlaceholderRegistry _placeholderRegistry;
    private readonly ITemplateProcessor _templateProcessor;
    private readonly IGuidGenerator _guidGenerator;
    /// <summary>
    /// Its Id is written into each history snapshot as the creator of that entry.
    /// </summary>
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Used here only to look up display names for the creators of history entries.
    /// </summary>
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly ILogger<NotificationTemplateAppService> _logger;

    public NotificationTemplateAppService(
        INotificationTemplateRepository templateRepository,
        INotificationTemplateHistoryRepository historyRepository,
        INotificationDefinitionManager definitionManager,
        INotificationPlaceholderRegistry placeholderRegistry,
        ITemplateProcessor templateProcessor,
        IGuidGenerator guidGenerator,
        ICurrentUser currentUser,
        IRepository<IdentityUser, Guid> userRepository,
        ILogger<NotificationTemplateAppService> logger)
    {
        _templateRepository = templateRepository;
        _historyRepository = historyRepository;
        _definitionManager = definitionManager;
        _placeholderRegistry = placeholderRegistry;
        _templateProcessor = templateProcessor;
        _guidGenerator = guidGenerator;
        _currentUser = currentUser;
        _userRepository = userRepository;
        _logger = logger;
    }

    /// <summary>
    /// Gets all notification templates grouped by notification definition
    /// </summary>
    public async Task<List<NotificationTemplateGroupedDto>> GetAllTemplatesGroupedAsync()
    {
        // Get all notification definitions
        var definitions = _definitionManager.GetAll();

        // Get all existing templates from database
        var existingTemplates = await _templateRepository.GetAllAsync();

        // One grouped entry is produced for each registered definition, even one with no stored
        // templates. A stored template whose NotificationDefinition matches no registered
        // definition is not returned by this method.
        var result = new List<NotificationTemplateGroupedDto>();

        foreach (var definition in definitions)
        {
            var groupedDto = new NotificationTemplateGroupedDto
            {
                NotificationName = definition.Name,
                DisplayName = definition.DisplayName?.Localize(StringLocalizerFactory) ?? definition.Name,
                Description = definition.Description?.Localize(StringLocalizerFactory) ?? string.Empty,
                SupportedHandlerTypes = definition.SupportedHandlerTypes.ToArray(),
                Templates = new Dictionary<NotificationHandlerType, NotificationTemplateListDto>()
            };

            // Find templates for this definition
            var templatesForDefinition = existingTemplates
                .Where(t => t.NotificationDefinition == definition.Name)
                .ToList();

            foreach (var template in templatesForDefinition)
            {
                // A template whose stored type string does not parse to NotificationHandlerType is
                // skipped. If two templates share a definition and handler type, the one later in
                // repository order replaces the earlier one in the dictionary.
                if (Enum.TryParse<NotificationHandlerType>(template.NotificationType, out var handlerType))
                {
                    groupedDto.Templates[handlerType] = MapToListDto(template);
                }
            }

            result.Add(groupedDto);
        }

        return result;
    }

    /// <summary>
    /// Gets all templates (returns templates for all handler types)
    /// </summary>
    public async Task<List<NotificationTemplateListDto>> GetAllTemplatesAsync()
    {
        var templates = await _templateRepository.GetAllAsync();
        // Returns every stored template flat, with no grouping or filtering by definition.
        return templates.Select(MapToListDto).ToList();
    }

    /// <summary>
    /// Gets a specific template by name and handler type
    /// </summary>
    public async Task<NotificationTemplateDto> GetTemplateAsync(string templateName, NotificationHandlerType handlerType)
    {
        // The handler type is matched by its enum name, so Email is looked up as "Email". This is
        // the same form CreateOrUpdateTemplateAsync stores.
        var template = await _templateRepository.GetByNameAndTypeAsync(templateName, handlerType.ToString());
        if (template == null)
        {
            throw new UserFriendlyException($"Template '{templateName}' for handler type '{handlerType}' not found.");
        }

        return MapToDto(template);
    }

    /// <summary>
    /// Gets a template by ID
    /// </summary>
    public async Task<NotificationTemplateDto> GetTemplateByIdAsync(Guid id)
    {
        // Unlike GetTemplateAsync, this method has no explicit not-found message; an unknown id
        // gets whatever result the repository's GetAsync produces.
        var template = await _templateRepository.GetAsync(id);
        return MapToDto(template);
    }

    /// <summary>
    /// Creates or updates a notification template
    /// </summary>
    public async Task<NotificationTemplateDto> CreateOrUpdateTemplateAsync(CreateOrUpdateTemplateDto input)
    {
        // Check if template already exists for this name and handler type
        var existingTemplate = await _templateRepository.GetByNameAndTypeAsync(
            input.TemplateName,
            input.HandlerType.ToString());

        NotificationTemplate template;

        // A matching name and type pair is updated in place; any other input is inserted as
        // version 1. The sub-permission needed depends on which branch runs, so it is checked at
        // run time rather than through an attribute.
        if (existingTemplate != null)
        {
            // Check authorization for update
            await AuthorizationService.CheckAsync("Management.NotificationTemplateManagement.Update");

            // SAVE HISTORY of the current state before updating
            await SaveHistoryAsync(existingTemplate);

            // Update existing template
            existingTemplate.TemplateContent = input.TemplateContent;
            existingTemplate.TemplateContentHtml = input.TemplateContentHtml;
            // TemplateName and NotificationDefinition keep their stored values. If an input gives
            // a different NotificationDefinition for an existing name and type, the template is
            // not moved to that definition.
            existingTemplate.IsActive = input.IsActive;

            // Version management: increment version on update
            existingTemplate.Version += 1;

            // Version has already been incremented at this point. For example, a template at
            // version 3 is snapshotted into history as version 3 and saved here as version 4.
            template = await _templateRepository.UpdateAsync(existingTemplate);
            _logger.LogInformation(
                "Updated notification template '{TemplateName}' for handler type '{HandlerType}' to version {Version}",
                input.TemplateName, input.HandlerType, template.Version);
        }
        else
        {
            // Check authorization for create
            await AuthorizationService.CheckAsync("Management.NotificationTemplateManagement.Create");

            // Create new template
            template = new NotificationTemplate(
                _guidGenerator.Create(),
                input.TemplateName,
                input.NotificationDefinition,
                input.HandlerType.ToString(),
                input.TemplateContent,
                input.TemplateContentHtml,
                input.IsActive,
                1,
                CurrentTenant.Id);

            // New templates start at version 1 and belong to the current tenant. No history row
            // exists for them until their first update.
            template = await _templateRepository.InsertAsync(template);
            _logger.LogInformation(
                "Created notification template '{TemplateName}' for handler type '{HandlerType}'",
                input.TemplateName, input.HandlerType);
        }

        // The returned DTO reflects the repository's result, which includes the new or incremented
        // Version.
        return MapToDto(template);
    }

    /// <summary>
    /// Deletes a specific notification template by name and handler type
    /// </summary>
    [Authorize("Management.NotificationTemplateManagement.Delete")]
    public async Task DeleteTemplateAsync(string templateName, NotificationHandlerType handlerType)
    {
        var template = await _templateRepository.GetByNameAndTypeAsync(templateName, handlerType.ToString());
        if (template == null)
        {
            throw new UserFriendlyException($"Template '{templateName}' for handler type '{handlerType}' not found.");
        }

        // Only the template row is deleted here; its history entries are left untouched.
        await _templateRepository.DeleteAsync(template.Id);
        _logger.LogInformation(
            "Deleted notification template '{TemplateName}' for handler type '{HandlerType}'",
            templateName, handlerType);
    }

    /// <summary>
    /// Deletes a notification template by its unique GUID identifier
    /// Uses standard ABP repository delete operation
    /// </summary>
    /// <param name="id">The unique identifier of the notification template to delete</param>
    /// <returns>Task representing the asynchronous operation</returns>
    [Authorize("Management.NotificationTemplateManagement.Delete")]
    public async Task DeleteTemplateByIdAsync(Guid id)
    {
        // No lookup comes before the delete, so unlike DeleteTemplateAsync there is no not-found
        // message and no log entry.
        await _templateRepository.DeleteAsync(id);
    }

    /// <summary>
    /// Previews a template with sample data
    /// </summary>
    public async Task<TemplatePreviewResultDto> PreviewTemplateAsync(TemplatePreviewRequestDto input)
    {
        var result = new TemplatePreviewResultDto();

        // Any exception during rendering becomes HasErrors plus its message instead of being
        // thrown, so the caller always gets a result. Content that was rendered before the failure
        // stays in the result.
        try
        {
            // Prepare sample data
            var sampleData = input.SampleData ?? new Dictionary<string, object>();

            // Add default sample data if not provided
            AddDefaultSampleData(sampleData, input.HandlerType);

            // Process main content
            if (!string.IsNullOrWhiteSpace(input.TemplateContent))
            {
                // Both renders use the same dictionary, which holds the caller's values plus the
                // added defaults. When SampleData is supplied, the defaults are written into that
                // same dictionary. Blank content leaves the matching result property unset.
                result.RenderedContent = await _templateProcessor.ProcessTemplateAsync(
                    input.TemplateContent,
                    sampleData);
            }

            // Process HTML content if available
            if (!string.IsNullOrWhiteSpace(input.TemplateContentHtml))
            {
                // The HTML render runs even when the plain-text content was blank.
                result.RenderedContentHtml = await _templateProcessor.ProcessTemplateAsync(
                    input.TemplateContentHtml,
                    sampleData);
            }
        }
        catch (Exception ex)
        {
            result.HasErrors = true;
            result.Errors.Add(ex.Message);
            // The full exception is logged, but the client receives only its message.
            _logger.LogWarning(ex, "Error previewing template");
        }

        return result;
    }

    /// <summary>
    /// Gets available placeholders for a notification definition
    /// </summary>
    public async Task<List<PlaceholderInfoDto>> GetAvailablePlaceholdersAsync(
        string notificationName,
        NotificationHandlerType handlerType)
    {
        // The registry supplies placeholders for this notification and handler type. Each Source
        // value is converted to its string form for the client.
        var placeholders = await _placeholderRegistry.GetPlaceholdersAsync(notificationName, handlerType);
        return placeholders.Select(p => new PlaceholderInfoDto
        {
            Key = p.Key,
            Description = p.Description,
            Source = p.Source.ToString(),
            DataType = p.DataType,
            SampleValue = p.SampleValue,
            AvailableForHandlers = p.AvailableForHandlers
        }).ToList();
    }

    /// <summary>
    /// Gets the version history for a specific notification template.
    /// Returns all saved versions ordered by version descending, with creator names resolved.
    /// </summary>
    [Authorize("Management.NotificationTemplateManagement.ViewHistory")]
    public async Task<List<NotificationTemplateHistoryDto>> GetTemplateHistoryAsync(
        string templateName,
        NotificationHandlerType handlerType)
    {
        // Entries are read by template name and handler type string, not by template id.
        var historyList = await _historyRepository.GetListByTemplateNameAsync(templateName, handlerType.ToString());

        // Resolve creator usernames for display
        var creatorIds = historyList
            .Where(h => h.CreatorId.HasValue)
            .Select(h => h.CreatorId!.Value)
            .Distinct()
            .ToList();

        // The user query runs only when at least one entry has a creator. Ids are de-duplicated
        // first, so ten entries written by two users load just two users in a single query.
        var users = creatorIds.Count > 0
            ? (await _userRepository.GetListAsync(u => creatorIds.Contains(u.Id))).ToDictionary(u => u.Id, u => u)
            : new Dictionary<Guid, IdentityUser>();

        var result = new List<NotificationTemplateHistoryDto>();

        // Entries are sorted here, newest version first, whatever order the repository returns
        // them in.
        foreach (var history in historyList.OrderByDescending(h => h.Version))
        {
            // A type string that fails to parse leaves HandlerType at the enum's default value
            // instead of raising an error.
            Enum.TryParse<NotificationHandlerType>(history.NotificationType, out var parsedHandler);

            var dto = new NotificationTemplateHistoryDto
            {
                Id = history.Id,
                TemplateId = history.TemplateId,
                TemplateName = history.TemplateName,
                HandlerType = parsedHandler,
                Version = history.Version,
                TemplateContent = history.TemplateContent,
                TemplateContentHtml = history.TemplateContentHtml,
                CreatorId = history.CreatorId,
                CreationTime = history.CreationTime
            };

            // An entry without a creator, or whose user is not found, keeps the DTO's default
            // CreatorName. Otherwise Name is used, with UserName as the fallback.
            if (history.CreatorId.HasValue && users.TryGetValue(history.CreatorId.Value, out var creator))
            {
                dto.CreatorName = creator?.Name ?? creator?.UserName ?? string.Empty;
            }

            result.Add(dto);
        }

        return result;
    }

    /// <summary>
    /// Restores a notification template to the content saved in a specific history entry.
    /// The current state is first saved as a new history entry and the version is incremented.
    /// </summary>
    [Authorize("Management.NotificationTemplateManagement.Update")]
    public async Task<NotificationTemplateDto> RestoreVersionAsync(Guid historyId)
    {
        var history = await _historyRepository.GetAsync(historyId);
        if (history == null)
        {
            throw new UserFriendlyException("History entry not found.");
        }

        // The template is found through the TemplateId stored in the snapshot, not by its name.
        var template = await _templateRepository.GetAsync(history.TemplateId);
        if (template == null)
        {
            throw new UserFriendlyException("Original template not found.");
        }

        // Save current state before restoring
        await SaveHistoryAsync(template);

        // Restore content from the selected history entry
        template.TemplateContent = history.TemplateContent;
        // Only the two content fields are restored; IsActive keeps its current value.
        template.TemplateContentHtml = history.TemplateContentHtml;

        // Increment version so the restore is also tracked in history
        template.Version += 1;

        // A restore is itself a new version. For example, restoring version 2 on a template at
        // version 5 saves version 5 into history, then saves the template as version 6 with
        // version 2's content. The log records both numbers.
        template = await _templateRepository.UpdateAsync(template);
        _logger.LogInformation(
            "Restored notification template '{TemplateName}' to version {HistoryVersion} (new version: {NewVersion})",
            template.TemplateName, history.Version, template.Version);

        return MapToDto(template);
    }

    /// <summary>
    /// Saves the current state of a template to the History table before it is overwritten.
    /// </summary>
    private async Task SaveHistoryAsync(NotificationTemplate template)
    {
        // Captures the template's current values, including its Version, so it must run before any
        // field or the version changes; both callers follow that order. The recorded creator is
        // the user making the change now, and the time is the current UTC time.
        var history = new NotificationTemplateHistory(
            _guidGenerator.Create(),
            CurrentTenant.Id,
            template.Id,
            template.TemplateName,
            template.NotificationDefinition,
            template.NotificationType,
            template.Version,
            template.TemplateContent,
            template.TemplateContentHtml,
            _currentUser.Id,
            DateTime.UtcNow);

        // The snapshot is inserted separately from the template update that follows it in the
        // caller.
        await _historyRepository.InsertAsync(history);
    }

    /// <summary>
    /// Adds default sample data for common placeholders
    /// </summary>
    private void AddDefaultSampleData(Dictionary<string, object> sampleData, NotificationHandlerType handlerType)
    {
        // Add common default values
        if (!sampleData.ContainsKey("UserName"))
            sampleData["UserName"] = "john.doe";

        if (!sampleData.ContainsKey("UserFullName"))
            sampleData["UserFullName"] = "John Doe";

        // Defaults only fill missing keys: any key the caller supplied, even one set to null, is
        // left alone. Email is added only for the Email handler, and PhoneNumber only for Sms and
        // WhatsApp.
        if (handlerType == NotificationHandlerType.Email && !sampleData.ContainsKey("Email"))
            sampleData["Email"] = "user@example.com";

        if ((handlerType == NotificationHandlerType.Sms || handlerType == NotificationHandlerType.WhatsApp)
            && !sampleData.ContainsKey("PhoneNumber"))
            sampleData["PhoneNumber"] = "+1234567890";
    }

    /// <summary>
    /// Builds the full DTO, which carries both the stored NotificationType string and the parsed
    /// HandlerType. A string that fails to parse gives the enum's default value.
    /// </summary>
    private NotificationTemplateDto MapToDto(NotificationTemplate template)
    {
        Enum.TryParse<NotificationHandlerType>(template.NotificationType, out var handlerType);

        return new NotificationTemplateDto
        {
            Id = template.Id,
            TemplateName = template.TemplateName,
            NotificationDefinition = template.NotificationDefinition,
            NotificationType = template.NotificationType,
            HandlerType = handlerType,
            TemplateContent = template.TemplateContent,
            TemplateContentHtml = template.TemplateContentHtml,
            IsActive = template.IsActive,
            Version = template.Version,
            CreationTime = template.CreationTime
        };
    }

    /// <summary>
    /// Builds the list variant, which leaves out NotificationType and adds HasHtmlContent.
    /// HasHtmlContent is true when the HTML content has any non-whitespace character.
    /// </summary>
    private NotificationTemplateListDto MapToListDto(NotificationTemplate template)
    {
        Enum.TryParse<NotificationHandlerType>(template.NotificationType, out var handlerType);

        return new NotificationTemplateListDto
        {
            Id = template.Id,
            TemplateName = template.TemplateName,
            NotificationDefinition = template.NotificationDefinition,
            HandlerType = handlerType,
            TemplateContent = template.TemplateContent,
            TemplateContentHtml = template.TemplateContentHtml,
            IsActive = template.IsActive,
            Version = template.Version,
            CreationTime = template.CreationTime,
            HasHtmlContent = !string.IsNullOrWhiteSpace(template.TemplateContentHtml)
        };
    }
}
