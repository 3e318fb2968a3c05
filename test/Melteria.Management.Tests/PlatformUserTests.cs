/*
 * Exercises the platform-user API and its linked identity users for a fresh tenant per test. Small
 * helpers build user JSON, post it, and unwrap "value" or item user names. Users runs an
 * IdentityUserManager inside the tenant to check the identity side directly. The tests cover
 * create, list, update, toggle and delete with the events each publishes, and refusals for bad
 * phone numbers and taken names. They also cover branch roles written straight into the entity,
 * and an identity-user list that leaves out users of three roles.
 */
using System.Reflection;
using Melteria.Management.Platform;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using shared.PlatformUsers;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.SettingManagement;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class PlatformUserTests(ManagementFactory factory)
{
    private const string Url = "/api/app/platform-user";
    /// <summary>
    /// Set by TenantAsync; every test calls it first, since Get, Create and Users all depend on
    /// these fields.
    /// </summary>
    private Guid t;
    private HttpClient http;

    private async Task TenantAsync()
    {
        t = await factory.CreateTenantAsync();
        http = factory.Client(tenant: t.ToString());
    }

    private static JObject User(string name, string phone = "0551", bool active = true, string email = null) => JObject.FromObject(new
    {
        userName = name, email = email ?? name + "@m.io", password = "1q2w3E*", phoneNumber = phone, isActive = active
    });

    /// <summary>
    /// Returns the whole body so callers can read "value", "errors" or "error" as the case needs.
    /// </summary>
    private async Task<JToken> Create(JObject user) => (await http.PostJsonAsync(Url + "/platform-user", user)).Json;

    private async Task<JToken> Get(string path) => (await http.GetJsonAsync(Url + path)).Json["value"];

    /// <summary>
    /// Keeps the server's ordering of items, so sorting and paging parameters can be checked by the
    /// sequence.
    /// </summary>
    private async Task<IEnumerable<string>> Names(string query) => (await Get(query))["items"].Select(u => (string)u["userName"]);

    /// <summary>
    /// Runs the delegate in the test's tenant so the identity user lookups see that tenant's data.
    /// </summary>
    private Task<T> Users<T>(Func<IdentityUserManager, Task<T>> action) => factory.InTenantAsync(t, sp => action(sp.GetRequiredService<IdentityUserManager>()));

    [Fact]
    public async Task Platform_users_are_created_listed_updated_toggled_and_deleted_with_their_identity_users()
    {
        await TenantAsync();
        var ann = (await Create(User("ann")))["value"];
        await Create(User("bob", active: false));
        await Create(User("cat"));
        var (id, userId) = ((string)ann["id"], (Guid)ann["userId"]);
        // Events are collected by the shared factory across tests, so they are filtered to this
        // tenant and sorted before comparing.
        Assert.Equal(["ann", "bob", "cat"], factory.Events<SendCreatePlatformUser>().Where(e => e.TenantId == t).Select(e => e.UserName).Order());
        // The check covers every collected create event, not just this tenant's: none carries a
        // password.
        Assert.All(factory.Events<SendCreatePlatformUser>(), e => Assert.Null(e.Password));
        // Active users are ann and cat; sorted descending gives cat, ann, and skipping one leaves
        // ann.
        Assert.Equal(["ann"], await Names("?isActive=true&sorting=userName desc&skipCount=1&maxResultCount=5"));
        // totalCount reports both active matches even though maxResultCount is 1.
        Assert.Equal(2, (int)(await Get("?isActive=true&maxResultCount=1"))["totalCount"]);
        Assert.False((await Users(m => m.GetByIdAsync(userId))).LockoutEnabled);

        // The edit form is fetched, two fields changed, and the same object sent back as the
        // update body.
        var edit = await Get($"/{id}/update-platform-user");
        (edit["email"], edit["name"]) = ("ann2@m.io", "Anna");
        Assert.Equal("Anna", (string)(await http.PutJsonAsync($"{Url}/{id}/platform-user", edit)).Json["value"]["name"]);
        var updated = factory.Events<SendUpdatePlatformUser>().Single(e => e.TenantId == t);
        Assert.Equal(("ann2@m.io", null), (updated.Email, updated.Password)); // the password is neither stored nor sent
        var identity = await Users(m => m.GetByIdAsync(userId));
        Assert.Equal(("ann2@m.io", "Anna"), (identity.Email, identity.Name));

        Assert.True(identity.IsActive);
        // Deactivation is reflected both in the response and on the linked identity user below.
        Assert.False((bool)(await http.PostJsonAsync($"{Url}/{id}/toggle-user-activation?isActive=false")).Json["value"]["isActive"]);
        Assert.False((await Users(m => m.GetByIdAsync(userId))).IsActive);

        // Deleting removes the identity user too and publishes an event carrying its id.
        Assert.True((bool)(await http.DeleteJsonAsync($"{Url}/{id}/platform-user")).Json["isSuccess"]);
        Assert.Equal(userId, factory.Events<SendDeletePlatformUser>().Single(e => e.TenantId == t).UserId);
        Assert.Null(await Users(m => m.FindByIdAsync(userId.ToString())));
        Assert.Equal(["bob", "cat"], await Names("?sorting=userName"));
        var missing = await http.DeleteJsonAsync($"{Url}/{Guid.NewGuid()}/platform-user");
        // An unknown id answers 403 with error code Management:414 rather than a not-found status.
        Assert.Equal((403, "ErrorCode:Management:414"), (missing.Status, (string)missing.Json["error"]["code"]));
    }

    [Fact]
    public async Task Phone_numbers_failing_the_setting_and_taken_names_or_emails_are_refused()
    {
        await TenantAsync();
        // ContinueWith(_ => 0) turns the setting task into one that yields a value, as
        // InTenantAsync expects; the pattern requires 05 followed by eight digits.
        await factory.InTenantAsync(t, sp => sp.GetRequiredService<ISettingManager>().SetForCurrentTenantAsync("Management.MobileNumberRegex", @"^05\d{8}$").ContinueWith(_ => 0));
        var invalid = new[] { "The phone number is not valid." };
        // "12345" fails the pattern and comes back in the "errors" list.
        Assert.Equal(invalid, (await Create(User("dan", "12345")))["errors"].Values<string>());
        var dan = (await Create(User("dan", "0551234567")))["value"]["id"];
        await Create(User("eve", "0559999999"));

        Assert.Equal("User already exists: Username: dan", (string)(await Create(User("dan", "0550000000")))["error"]["message"]);
        // A new user name with an existing e-mail is refused by the e-mail check.
        Assert.Equal("User already exists: Email: eve@m.io", (string)(await Create(User("zed", "0550000000", email: "eve@m.io")))["error"]["message"]);
        // Updates are checked against the same phone pattern as creation.
        Assert.Equal(invalid, (await http.PutJsonAsync($"{Url}/{dan}/platform-user", User("dan", "99"))).Json["errors"].Values<string>());
        // None of the refused requests left a user behind.
        Assert.Equal(["dan", "eve"], await Names("?sorting=userName"));
    }

    [Fact]
    public async Task Branch_roles_are_read_by_id_and_by_user_id_and_filter_the_list()
    {
        await TenantAsync();
        var user = (await Create(User("fay")))["value"];
        await Create(User("gus"));
        var (id, userId, north, south, role) = ((Guid)user["id"], (Guid)user["userId"], Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await factory.InTenantAsync(t, async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<PlatformUserEntity, Guid>>();
            var entity = await repository.GetAsync(id);
            // The branch-role list is a private field, so reflection reaches it to add rows, and
            // the repository update then saves them.
            var roles = (List<PlatformUserBranchRoleValueObject>)typeof(PlatformUserEntity)
                .GetField("_userBranchRoles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entity);
            roles.Add(new(north, id, userId, role, "Doctor", "North", true, true));
            roles.Add(new(north, id, userId, Guid.NewGuid(), "Nurse", "North", true, false));
            roles.Add(new(south, id, userId, role, "Doctor", "South", false, true));
            return await repository.UpdateAsync(entity);
        });

        // Rows are grouped per branch with their role names joined; the last figure comes from the
        // seventh constructor argument.
        Assert.Equal(["North Doctor,Nurse True", "South Doctor False"], Groups(await Get($"/{id}/platform-user-branch-role-dto-list")));
        // By user id only the North group is returned, the one whose rows carry true in the
        // seventh argument.
        Assert.Equal(["North Doctor,Nurse True"], Groups(await Get($"/{userId}/platform-user-branch-role-dto-list-by-user-id")));
        // The default roles are the rows with true in the last argument: Doctor at North and
        // Doctor at South.
        Assert.Equal(["Doctor", "Doctor"], (await Get($"/platform-user-default-branch-roles-by-user-id?userId={userId}")).Values<string>());
        // A branch filter matches when any of the given branch ids does, so one unknown id does
        // not hide fay.
        Assert.Equal(["fay"], await Names($"?branchIds={Guid.NewGuid()}&branchIds={south}"));
        Assert.Equal(["fay"], await Names($"?roleIds={role}"));
    }

    [Fact]
    public async Task Identity_users_are_listed_without_patients_referring_physicians_and_insurers()
    {
        await TenantAsync();
        await Create(User("ann", "0551111"));
        await Create(User("bob", "0559222"));
        // Three extra roles each get one identity user, and the id of the existing "platformuser"
        // role is returned for the role filter.
        var platformRole = await factory.InTenantAsync(t, async sp =>
        {
            var (users, roles) = (sp.GetRequiredService<IdentityUserManager>(), sp.GetRequiredService<IdentityRoleManager>());
            foreach (var role in new[] { "Patient", "ReferringPhysician", "Insurer" })
            {
                await roles.CreateAsync(new IdentityRole(Guid.NewGuid(), role, t));
                var user = new IdentityUser(Guid.NewGuid(), "x" + role, role + "@x.io", t);
                await users.CreateAsync(user, "1q2w3E*");
                await users.AddToRoleAsync(user, role);
            }
            return (await roles.FindByNameAsync("platformuser")).Id;
        });

        async Task<IEnumerable<string>> List(object input)
        {
            var json = (await http.PostJsonAsync("/api/app/melteria-identity-user/melteria-get-list", input)).Json;
            return json["items"].Select(u => $"{u["userName"]} {json["totalCount"]}");
        }
        // totalCount 3 counts admin, ann and bob only; the three users in the excluded roles are
        // absent.
        Assert.Equal(["admin 3", "ann 3", "bob 3"], await List(new { sorting = "userName" }));
        // The phone filter is trimmed and matches part of a number: "0559" finds bob's 0559222.
        Assert.Equal(["bob 1"], await List(new { phoneNumber = " 0559 " }));
        // Filters combine: the e-mail part is matched regardless of case after trimming, and only
        // ann also has an "n" in the user name.
        Assert.Equal(["ann 1"], await List(new { email = "@M.IO ", userName = " N" }));
        // The role filter finds ann and bob (total 2); sorted descending and skipping one leaves
        // ann.
        Assert.Equal(["ann 2"], await List(new { roles = new[] { platformRole }, sorting = "userName desc", skipCount = 1 }));
    }

    private static IEnumerable<string> Groups(JToken value)
    {
        // The branch-role list is unpaged, so totalCount must equal the number of items returned.
        Assert.Equal(value["items"].Count(), (int)value["totalCount"]);
        return value["items"].Select(g => $"{g["branchName"]} {string.Join(",", g["roles"].Values<string>())} {g["active"]}");
    }
}
