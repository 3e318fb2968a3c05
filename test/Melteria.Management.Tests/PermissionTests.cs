/*
 * Tests the user permission check endpoint and the dynamic permission group. Arrange.UserAsync
 * creates identity users in a tenant, optionally in a role granted permission names.
 * PermissionTests grants names through a role, a branch role and the user directly, then asks the
 * check endpoint as the tenant admin, as the checked user, and as client identities.
 * PermissionTreeTests runs on its own factory, and so its own host and database, because it
 * changes configuration at run time.
 */
using AbpExt.BranchAuthorityManagement.BranchAuthority;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;

namespace Melteria.Management.Tests;

public static class Arrange
{
    /// <summary>A user of the tenant named by its id (the identity service's rows), in a role (created when missing) granted the names.</summary>
    public static Task<Guid> UserAsync(this ManagementFactory f, Guid tenant, string role = null, params string[] grants)
        => f.InTenantAsync(tenant, async sp =>
        {
            var users = sp.GetRequiredService<IdentityUserManager>();
            var id = Guid.NewGuid();
            // The id serves as user name, and the e-mail is built from its hex digits, so every
            // user is unique.
            var user = new IdentityUser(id, id.ToString(), id.ToString("N") + "@test.local");
            (await users.CreateAsync(user)).CheckErrors();
            if (role != null)
            {
                var roles = sp.GetRequiredService<IdentityRoleManager>();
                // Roles are looked up by name first, so several users can share one role.
                if (await roles.FindByNameAsync(role) == null) (await roles.CreateAsync(new IdentityRole(Guid.NewGuid(), role))).CheckErrors();
                (await users.AddToRoleAsync(user, role)).CheckErrors();
            }
            // Grants go to the role under provider R, keyed by its name, so passing grants goes
            // with passing a role.
            foreach (var name in grants) await sp.GetRequiredService<IPermissionManager>().SetAsync(name, "R", role, true);
            return id;
        });
}

[Collection(nameof(ManagementCollection))]
public class PermissionTests(ManagementFactory factory)
{
    [Fact]
    public async Task Permission_check_grants_names_of_the_users_roles_branch_roles_and_the_user_only()
    {
        var tenant = await factory.CreateTenantAsync();
        var userId = await factory.UserAsync(tenant, "clerk", "Management.UserPin.Reset");
        // Same role, no grants of its own; made inactive below, so the check must deny even the
        // role's UserPin.Reset.
        var inactiveId = await factory.UserAsync(tenant, "clerk");
        await factory.InTenantAsync(tenant, async sp =>
        {
            var permissions = sp.GetRequiredService<IPermissionManager>();
            // Granted only to branch-reader, a role the user gets only through its branch
            // configuration, so a true answer must come from branch roles.
            await permissions.SetAsync("Management.LocalizationText", "R", "branch-reader", true);
            // Provider U keyed by the user id grants this name to that user alone.
            await permissions.SetAsync("Management.NotificationConfigurationSettings", "U", userId.ToString(), true);
            var authorities = new UserBranchAuthorities(Guid.NewGuid(), userId);
            authorities.UserAuthorityBranchConfigurations.Add(new UserAuthorityBranchConfiguration(Guid.NewGuid(), authorities.Id, Guid.NewGuid(), ["branch-reader"]));
            await sp.GetRequiredService<IRepository<UserBranchAuthorities, Guid>>().InsertAsync(authorities, true);
            var users = sp.GetRequiredService<IdentityUserManager>();
            var inactive = await users.GetByIdAsync(inactiveId);
            inactive.SetIsActive(false);
            return await users.UpdateAsync(inactive);
        });
        // Expected answers: true for the three grants, false for the ungranted and the unknown
        // name.
        string[] names = ["Management.UserPin.Reset", "Management.LocalizationText", "Management.NotificationConfigurationSettings", "Management.NotificationTemplateManagement", "No.Such.Permission"];
        var admin = factory.Client(tenant: tenant.ToString());
        Task<(int Status, JToken Json)> Check(Guid id, object body, HttpClient caller = null)
            => (caller ?? admin).PostJsonAsync($"/api/app/user-permission-check/check?userId={id}", body);

        var (status, json) = await Check(userId, names);
        Assert.Equal(200, status);
        Assert.Equal(new[] { true, true, true, false, false }, names.Select(n => (bool)json[n]!));
        // An inactive user and an unknown id both get all false rather than an error.
        foreach (var other in new[] { inactiveId, Guid.NewGuid() })
        {
            var answer = (await Check(other, names)).Json;
            Assert.All(names, n => Assert.False((bool)answer[n]!));
        }
        // 51 names exceed the limit of 50 and are refused with 403.
        var tooMany = await Check(userId, Enumerable.Range(0, 51).Select(i => "P" + i));
        Assert.Equal(403, tooMany.Status);
        Assert.Contains("At most 50", (string)tooMany.Json["error"]!["message"]);
        // The checked user calling with its own identity is refused.
        Assert.Equal(403, (await Check(userId, names, factory.Client(userId.ToString(), tenant.ToString()))).Status);

        // Granted at host level to client provider C for one client id; ContinueWith only turns
        // the task into a result for InTenantAsync.
        await factory.InTenantAsync(null, sp => sp.GetRequiredService<IPermissionManager>()
            .SetAsync("Management.Internal.CheckUserPermissions", "C", "Melteria_DicomEngine", true).ContinueWith(_ => 0));
        // No user header: the caller is the X-Client identity alone, and a client id without the
        // grant gets 403.
        var engine = await Check(userId, names, factory.Client(null, tenant.ToString(), "Melteria_DicomEngine"));
        Assert.Equal((200, true), (engine.Status, (bool)engine.Json["Management.UserPin.Reset"]!));
        Assert.Equal(403, (await Check(userId, names, factory.Client(null, tenant.ToString(), "Melteria_Other"))).Status);
    }
}

public class PermissionTreeFactory : ManagementFactory;

[CollectionDefinition(nameof(PermissionTreeCollection))]
public class PermissionTreeCollection : ICollectionFixture<PermissionTreeFactory>;

[Collection(nameof(PermissionTreeCollection))]
public class PermissionTreeTests(PermissionTreeFactory factory)
{
    [Fact]
    public async Task Dynamic_permission_group_keeps_plain_names_and_the_current_tenants_and_is_dropped_when_empty()
    {
        var (mine, other) = (await factory.CreateTenantAsync(), await factory.CreateTenantAsync());
        var configuration = factory.Services.GetRequiredService<IConfiguration>();
        // Set on the running host's configuration after startup; an entry prefixed with a tenant
        // id belongs to that tenant.
        configuration["DynamicPermission:Permissions:0"] = $"{mine}_Reports";
        configuration["DynamicPermission:Permissions:1"] = $"{other}_Audit";
        configuration["DynamicPermission:Permissions:2"] = "Plain";
        async Task<JToken> GroupAsync()
        {
            var (status, json) = await factory.Client(tenant: mine.ToString()).GetJsonAsync("/api/permission-management/permissions?providerName=R&providerKey=admin");
            Assert.Equal(200, status);
            Assert.Contains(json["groups"]!, g => (string)g["name"] == "Management");
            return json["groups"]!.FirstOrDefault(g => (string)g["name"] == "DynamicPermission");
        }

        // The caller is tenant mine, so its entry and the plain one show, and the other tenant's
        // is hidden.
        Assert.Equal(new[] { $"{mine}_Reports", "Plain" }, (await GroupAsync())!["permissions"]!.Select(p => (string)p["name"]));
        // Once no entry is plain or mine's, the whole group is absent while the Management group
        // stays.
        configuration["DynamicPermission:Permissions:0"] = $"{other}_Reports";
        configuration["DynamicPermission:Permissions:2"] = $"{other}_Plain";
        Assert.Null(await GroupAsync());
    }
}
