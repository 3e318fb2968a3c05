/*
 * Gathers the placeholders a notification template editor can offer for one notification and one
 * handler type. It draws on four sources in a fixed order: built-in date values, user fields, keys
 * reported by each registered data contributor, and notification definition attributes whose keys
 * start with "Placeholder:". Each source yields PlaceholderInfo entries with a key, description,
 * source tag, type name and example value. The merged list is deduplicated by key, so the source
 * order decides which entry survives a clash. The registry is a singleton that holds the injected
 * contributors and definition manager for its whole lifetime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Dignite.Abp.Notifications;
using Volo.Abp.DependencyInjection;

namespace Melteria.Management.NotificationTemplateManagement;

public class NotificationPlaceholderRegistry : INotificationPlaceholderRegistry, ISingletonDependency
{
    private readonly IEnumerable<INotificationDataContributor> _dataContributors;
    private readonly INotificationDefinitionManager _definitionManager;

    public NotificationPlaceholderRegistry(
        IEnumerable<INotificationDataContributor> dataContributors,
        INotificationDefinitionManager definitionManager)
    {
        _dataContributors = dataContributors;
        _definitionManager = definitionManager;
    }

    public async Task<List<PlaceholderInfo>> GetPlaceholdersAsync(string notificationName, NotificationHandlerType handlerType)
    {
        var placeholders = new List<PlaceholderInfo>();

        // 1. Add system placeholders
        placeholders.AddRange(GetSystemPlaceholders());


        // 2. Add user placeholders based on handler type
        placeholders.AddRange(GetUserPlaceholders(handlerType));


        // 3. Add contributor placeholders
        var contributorPlaceholders = await GetContributorPlaceholdersAsync(handlerType);
        placeholders.AddRange(contributorPlaceholders);

        // 4. Add configurator placeholders from notification attributes
        var notification = _definitionManager.GetAll().FirstOrDefault(d => d.Name == notificationName);
        // An unknown notification name makes the lookup return null, so only the first three
        // sources are returned.
        if (notification?.Attributes != null)
        {
            foreach (var attr in notification.Attributes)
            {
                if (attr.Key.StartsWith("Placeholder:"))
                {
                    // For an attribute "Placeholder:OrderId" the key becomes "OrderId", the
                    // description falls back to "OrderId" when the value is null, and the example
                    // is "[OrderId]".
                    var key = attr.Key.Substring("Placeholder:".Length);
                    placeholders.Add(new PlaceholderInfo(
                        key,
                        attr.Value?.ToString() ?? key,
                        PlaceholderSource.NotificationConfigurator,
                        "string",
                        $"[{key}]"));
                }
            }
        }

        // DistinctBy keeps the first entry per key, so a contributor or attribute repeating
        // "Email" cannot replace the user entry added earlier; keys are compared case-sensitively.
        return placeholders.DistinctBy(p => p.Key).ToList();
    }


    /// <summary>
    /// Examples are computed on each call, so they show the server clock at the time of the
    /// request.
    /// </summary>
    public List<PlaceholderInfo> GetSystemPlaceholders()
    {
        return new List<PlaceholderInfo>
        {
            new("now", "Current date and time", PlaceholderSource.System, "DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
            new("today", "Current date", PlaceholderSource.System, "DateTime", DateTime.Today.ToString("yyyy-MM-dd")),
            new("utc_now", "Current UTC date and time", PlaceholderSource.System, "DateTime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"))
        };
    }

    private List<PlaceholderInfo> GetUserPlaceholders(NotificationHandlerType handlerType)
    {
        var placeholders = new List<PlaceholderInfo>
        {
            // These are common user claims available for all handler types
            new("UserName", "User's username", PlaceholderSource.User, "string", "john.doe"),
            new("UserFullName", "User's full name", PlaceholderSource.User, "string", "John Doe")
        };

        // Add handler-specific placeholders
        if (handlerType == NotificationHandlerType.Email)
        {
            // Email is offered only for the Email handler and PhoneNumber only for Sms or
            // WhatsApp; other handler types get just the two common entries.
            placeholders.Add(new("Email", "User's email address", PlaceholderSource.UserDataContributor, "string", "user@example.com", new[] { NotificationHandlerType.Email }));
        }
        else if (handlerType == NotificationHandlerType.Sms || handlerType == NotificationHandlerType.WhatsApp)
        {
            placeholders.Add(new("PhoneNumber", "User's phone number", PlaceholderSource.UserDataContributor, "string", "+1234567890", 
                new[] { NotificationHandlerType.Sms, 
                NotificationHandlerType.WhatsApp }));
        }

        return placeholders;
    }

    private async Task<List<PlaceholderInfo>> GetContributorPlaceholdersAsync(NotificationHandlerType handlerType)
    {
        var placeholders = new List<PlaceholderInfo>();

        foreach (var contributor in _dataContributors)
        {
            var canProvide = contributor.CanProvide();
            // A contributor returning null from CanProvide adds nothing; every key it reports is
            // typed as string with a bracketed example.
            if (canProvide != null)
            {
                foreach (var key in canProvide)
                {
                    placeholders.Add(new PlaceholderInfo(key, 
                        $"Provided by {contributor.GetType().Name}", 
                        PlaceholderSource.UserDataContributor, 
                        "string", 
                        $"[{key}]"));
                }
            }
        }

        // The work is synchronous; Task.FromResult only wraps the list for the async signature.
        return await Task.FromResult(placeholders);
    }
}
