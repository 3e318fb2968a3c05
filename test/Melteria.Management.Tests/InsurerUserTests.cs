/*
 * Tests the insurer-user API: creating login users tied to providers, listing and filtering them,
 * updating, activating and deactivating, and how a saved provider change reaches its users. Each
 * test calls ArrangeAsync first. It creates a tenant, points the shared http client at it and
 * inserts the given providers directly, after which Providers and Users can reach the provider
 * repository and the identity user manager inside that tenant. Events keeps only the recorded
 * InsurerUserChangedEto messages of this tenant, so other tests' events do not count.
 */
using Melteria.Management.EventArgs;
using Melteria.Masterdata.Enums;
using Melteria.Masterdata.Provider;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using static Melteria.Masterdata.Enums.PaymentTypeEnum;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class InsurerUserTests(ManagementFactory factory)
{
    private const string Url = "/api/app/insurer-user";
    /// <summary>
    /// The same error text is expected both when creating a user under such a provider and when
    /// activating one.
    /// </summary>
    private static readonly string[] NotEligible = ["The provider must be active and pay by credit."];
    private Guid t;
    private HttpClient http;

    private async Task<Guid[]> ArrangeAsync(params (string Name, bool Active, PaymentTypeEnum Payment)[] providers)
    {
        t = await factory.CreateTenantAsync();
        http = factory.Client(tenant: t.ToString());
        // The ids are generated first, in the order given, so callers refer to providers by index.
        var ids = providers.Select(_ => Guid.NewGuid()).ToArray();
        foreach (var (p, i) in providers.Select((p, i) => (p, i)))
            await Providers(r => r.InsertAsync(new ProviderEntity(ids[i], t, p.Name, p.Active, p.Payment, true, new DateTime(2030, 1, 1))));
        return ids;
    }

    private Task<T> Providers<T>(Func<IRepository<ProviderEntity, Guid>, Task<T>> action)
        => factory.InTenantAsync(t, sp => action(sp.GetRequiredService<IRepository<ProviderEntity, Guid>>()));

    private Task<T> Users<T>(Func<IdentityUserManager, Task<T>> action) => factory.InTenantAsync(t, sp => action(sp.GetRequiredService<IdentityUserManager>()));

    /// <summary>
    /// Each user's name is "N " plus the user name, which lets the " N KI" filter below match on
    /// the name.
    /// </summary>
    private async Task<JToken> Create(Guid provider, string name, string email = null)
        => (await http.PostJsonAsync(Url, new { providerId = provider, userName = name, name = "N " + name, email, password = "1q2w3E*" })).Json;

    private async Task<JToken> Post(string path) => (await http.PostJsonAsync(Url + path)).Json;

    private async Task<IEnumerable<string>> List(string query)
        => (await http.GetJsonAsync(Url + query)).Json["value"]["items"].Select(u => $"{u["providerName"]} {u["userName"]}");

    private List<InsurerUserChangedEto> Events() => factory.Events<InsurerUserChangedEto>().Where(e => e.TenantId == t).ToList();

    [Fact]
    public async Task Insurer_users_of_eligible_providers_are_created_listed_updated_and_deactivated()
    {
        var p = await ArrangeAsync(("Acme", true, Credit), ("Beta", true, Credit), ("Cash", true, Cash), ("Dead", false, Credit));
        // Only active providers that pay by credit are offered: Cash and the inactive Dead are
        // not.
        Assert.Equal(["Acme", "Beta"], (await http.GetJsonAsync(Url + "/eligible-providers")).Json["value"].Select(x => (string)x["text"]));
        Assert.Equal(NotEligible, (await Create(p[2], "no"))["errors"].Values<string>());
        var zoe = (await Create(p[0], "zoe", "zoe@a.io"))["value"];
        await Create(p[1], "amy");
        await Create(p[0], "kim");
        var (id, userId) = ((string)zoe["id"], (Guid)zoe["identityUserId"]);
        // Each created user raises one change event; the refused create raised none.
        Assert.Equal(["Acme kim", "Acme zoe", "Beta amy"], Events().Select(e => $"{e.ProviderName} {e.UserName}").Order());
        // Each created user is added to the Insurer role, three in all.
        Assert.Equal(3, (await Users(m => m.GetUsersInRoleAsync("Insurer"))).Count);

        Assert.Equal("zoe@a.io", (string)(await http.GetJsonAsync($"{Url}/{id}")).Json["value"]["email"]);
        // The default order puts kim before zoe, so skipping one returns zoe.
        Assert.Equal(["Acme zoe"], await List("?skipCount=1&maxResultCount=1"));
        Assert.Equal(["Acme kim", "Acme zoe"], await List($"?providerId={p[0]}"));
        // The filter " N KI", with its spaces and capitals, matches the name "N kim" only.
        Assert.Equal(["Acme kim"], await List("?filter= N KI"));

        // The body sends no email; the identity check below shows the email kept and the new
        // password accepted.
        Assert.Equal("Zoe Z", (string)(await http.PutJsonAsync($"{Url}/{id}", new { name = "Zoe Z", password = "New1pass!" })).Json["value"]["name"]);
        Assert.True(await Users(async m => await m.GetByIdAsync(userId) is { Name: "Zoe Z", Email: "zoe@a.io" } u && await m.CheckPasswordAsync(u, "New1pass!")));

        Assert.True((bool)(await Post($"/{id}/deactivate"))["isSuccess"]);
        Assert.Equal(["Acme kim"], await List($"?isActive=true&providerId={p[0]}"));
        // Deactivating reaches the identity user, and the last event carries IsActive false.
        Assert.False((await Users(m => m.GetByIdAsync(userId))).IsActive);
        Assert.False(Events().Last().IsActive);
        Assert.True((bool)(await Post($"/{id}/activate"))["isSuccess"]);
        // An unknown id gives an "errors" message here, not a 404 status.
        Assert.Equal(["The insurer user was not found."], (await http.GetJsonAsync($"{Url}/{Guid.NewGuid()}")).Json["errors"].Values<string>());
    }

    [Fact]
    public async Task A_saved_provider_renames_its_insurer_users_and_an_ineligible_one_blocks_activation()
    {
        var p = await ArrangeAsync(("Acme", true, Credit), ("Beta", true, Credit));
        var ann = (await Create(p[0], "ann"))["value"]["id"];
        var ben = (await Create(p[0], "ben"))["value"]["id"];
        await Create(p[1], "cid");
        await Post($"/{ann}/deactivate");
        // Only the events after this point count in the provider-change check below.
        var before = Events().Count;

        // The provider is renamed and deactivated through its repository, not through this API,
        // and the listing still shows the new name for its users.
        await Providers(async r =>
        {
            var provider = await r.GetAsync(p[0]);
            (provider.Name, provider.IsActive) = ("Acme Plus", false);
            return await r.UpdateAsync(provider);
        });
        Assert.Equal(["Acme Plus ann", "Acme Plus ben", "Beta cid"], await List(""));
        // Each Acme user gets one event with ProviderIsActive false and keeps its own IsActive;
        // Beta's cid gets none.
        Assert.Equal(["Acme Plus ann False False", "Acme Plus ben True False"],
            Events().Skip(before).Select(e => $"{e.ProviderName} {e.UserName} {e.IsActive} {e.ProviderIsActive}").Order());

        // Activation is refused now that the provider is inactive, while deactivating ben still
        // succeeds, which leaves only cid active.
        Assert.Equal(NotEligible, (await Post($"/{ann}/activate"))["errors"].Values<string>());
        await Post($"/{ben}/deactivate");
        Assert.Equal(["Beta cid"], await List("?isActive=true"));
    }
}
