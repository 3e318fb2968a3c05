/*
 * Defines the Management permission group. Localization texts and notification templates are
 * parents with child permissions for their actions, and three permissions stand alone. Every
 * display name comes from the management resource under 'Permission:' plus the permission name.
 */
using Melteria.Management.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Melteria.Management.Permissions;

/// <summary>The permissions that the app services of Management require.</summary>
public class ManagementPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup("Management", L("Permission:Management"));

        // Add returns the definition so that the children below can hang off it.
        var localizationText = Add(group, "Management.LocalizationText");
        AddChild(localizationText, "Management.LocalizationText.Update");
        AddChild(localizationText, "Management.LocalizationText.Delete");

        // Top-level permissions with no children, so their return values are not kept.
        Add(group, "Management.UserPin.Reset");
        Add(group, "Management.Internal.CheckUserPermissions");
        Add(group, "Management.NotificationConfigurationSettings");

        var templates = Add(group, "Management.NotificationTemplateManagement");
        AddChild(templates, "Management.NotificationTemplateManagement.Create");
        AddChild(templates, "Management.NotificationTemplateManagement.Update");
        AddChild(templates, "Management.NotificationTemplateManagement.Delete");
        AddChild(templates, "Management.NotificationTemplateManagement.ViewHistory");
    }

    /// <summary>
    /// Builds the key from the name; for example, 'Management.UserPin.Reset' gets
    /// 'Permission:Management.UserPin.Reset'.
    /// </summary>
    private static PermissionDefinition Add(PermissionGroupDefinition group, string name)
    {
        return group.AddPermission(name, L("Permission:" + name));
    }

    private static void AddChild(PermissionDefinition parent, string name)
    {
        parent.AddChild(name, L("Permission:" + name));
    }

    private static LocalizableString L(string name)
    {
        return LocalizableString.Create<ManagementResource>(name);
    }
}
