/*
 * Tests the branch HTTP API end to end, each test in its own new tenant: create, list, find,
 * update and delete, filters, paging and sorting, validation and duplicate-code errors, and the
 * effect of branch events from the event bus. Each test must call TenantAsync first, because it
 * creates the tenant and sets the shared http client that Get and List use. Get unwraps the
 * "value" part of a response, and List flattens each branch item to a "code name isActive" string,
 * so expectations compare as plain lists.
 */
using Newtonsoft.Json.Linq;

namespace Melteria.Management.Tests;

[Collection(nameof(ManagementCollection))]
public class BranchTests(ManagementFactory factory)
{
    private const string Url = "/api/app/branch";
    /// <summary>
    /// Null until TenantAsync assigns it.
    /// </summary>
    private HttpClient http;

    private async Task<Guid> TenantAsync()
    {
        var tenant = await factory.CreateTenantAsync();
        http = factory.Client(tenant: tenant.ToString());
        return tenant;
    }

    private async Task<JToken> Get(string path) => (await http.GetJsonAsync(Url + path)).Json["value"];

    /// <summary>
    /// For example, B2 prints as "B2 South Center False": the create request left out isActive, and
    /// the listing shows it as False.
    /// </summary>
    private async Task<IEnumerable<string>> List(string query)
        => (await Get(query))["items"].Select(b => $"{b["code"]} {b["name"]} {b["isActive"]}");

    [Fact]
    public async Task Branches_are_created_listed_found_updated_and_deleted()
    {
        await TenantAsync();
        var id = (await http.PostJsonAsync(Url, new { code = "B1", name = "North Clinic", isActive = true })).Json["value"]["id"];
        await http.PostJsonAsync(Url, new { code = "B2", name = "South Center" });
        await http.PostJsonAsync(Url, new { code = "B3", name = "North Lab", isActive = true });

        // name=North matches B1 and B3. Sorting by code descending gives B3, B1, and skipping one
        // and taking one leaves B1.
        Assert.Equal(["B1 North Clinic True"], await List("?name=North&sorting=code desc&skipCount=1&maxResultCount=1"));
        // totalCount counts both matches, although maxResultCount limits the page to one item.
        Assert.Equal(2, (int)(await Get("?name=North&maxResultCount=1"))["totalCount"]);
        Assert.Equal(["B2 South Center False"], await List("?isActive=false"));
        // The code filter matches part of a code: "2" finds B2.
        Assert.Equal(["B2 South Center False"], await List("?code=2"));
        Assert.Equal("North Clinic", (string)(await Get($"/{id}"))["name"]);
        Assert.Equal(3, (await Get("/branchs-select-two-list")).Count());
        // The term has spaces around it and is in lower case, yet both "North" branches match, so
        // the search trims the term and ignores case.
        var auto = await Get("/branch-names-for-auto-complete?term= north ");
        Assert.Equal(2, (int)auto["totalCount"]);
        Assert.Equal(["North Clinic", "North Lab"], auto["results"].Select(r => (string)r["text"]).Order());

        // The body leaves out isActive, and B9 then lists as False although B1 was created active.
        await http.PutJsonAsync($"{Url}/{id}", new { code = "B9", name = "Main" });
        Assert.Equal(["B2 South Center False", "B3 North Lab True", "B9 Main False"], await List("?sorting=code"));
        Assert.True((bool)(await http.DeleteJsonAsync($"{Url}/{id}")).Json["isSuccess"]);
        Assert.Equal(404, (await http.GetJsonAsync($"{Url}/{id}")).Status);
        Assert.Equal(["B2 South Center False", "B3 North Lab True"], await List("?sorting=code"));
    }

    [Fact]
    public async Task Empty_fields_and_a_taken_code_are_refused()
    {
        await TenantAsync();
        // The empty code and the name of one space are both refused with 400. The messages come in
        // field order under error.validationErrors.
        var (status, json) = await http.PostJsonAsync(Url, new { code = "", name = " " });
        Assert.Equal(400, status);
        Assert.Equal(["Code of Branch cannot be empty", "Name of Branch cannot be empty"],
            json["error"]["validationErrors"].Select(e => (string)e["message"]));

        await http.PostJsonAsync(Url, new { code = "C1", name = "One" });
        var other = (await http.PostJsonAsync(Url, new { code = "C2", name = "Two" })).Json["value"]["id"];
        var taken = new[] { "Branch already exists: Code: C1" };
        // The duplicate error comes under a top-level "errors" list, not under validationErrors.
        // Moving another branch to a code in use (the next line) gives the same message.
        Assert.Equal(taken, (await http.PostJsonAsync(Url, new { code = "C1", name = "Again" })).Json["errors"].Values<string>());
        Assert.Equal(taken, (await http.PutJsonAsync($"{Url}/{other}", new { code = "C1", name = "Two" })).Json["errors"].Values<string>());
        Assert.Equal(["C1 One False", "C2 Two False"], await List("?sorting=code"));
    }

    [Fact]
    public async Task Pacs_branch_events_create_update_and_delete_the_branch_of_their_tenant()
    {
        var tenant = await TenantAsync();
        var (known, unknown) = (Guid.NewGuid(), Guid.NewGuid());
        // The event body carries tenantId itself. Code and name stay null when left out, as in the
        // delete event.
        Task Publish(string name, Guid id, string code = null, string branch = null)
            => factory.Client(null).PublishEventAsync(name, new { tenantId = tenant, branchId = id, code, name = branch });

        // The created event keeps the event's branch id, so the PUT below can address the branch
        // by that id.
        await Publish("PacsBranchCreatedEto", known, "P1", "Pacs One");
        Assert.Equal(["P1 Pacs One True"], await List(""));
        await http.PutJsonAsync($"{Url}/{known}", new { code = "P1", name = "Pacs One", isActive = false });
        // The listing later shows "P1b Renamed False", so this update event renames the branch but
        // keeps the isActive set by hand.
        await Publish("PacsBranchUpdatedEto", known, "P1b", "Renamed");
        // An update event for an id that does not exist creates the branch, which lists as active.
        await Publish("PacsBranchUpdatedEto", unknown, "P2", "Pacs Two");
        // This line and the next two reuse code P2 for another branch. Each fails with the
        // duplicate-code error, which the factory records in Errors instead of throwing into the
        // test, and the known branch keeps P1b.
        await Publish("PacsBranchCreatedEto", Guid.NewGuid(), "P2", "Taken");
        await Publish("PacsBranchUpdatedEto", Guid.NewGuid(), "P2", "Taken");
        await Publish("PacsBranchUpdatedEto", known, "P2", "Taken");
        Assert.Equal(3, factory.Errors.Count(e => e.Contains("Branch already exists: Code: P2")));
        Assert.Equal(["P1b Renamed False", "P2 Pacs Two True"], await List("?sorting=code"));

        await Publish("PacsBranchDeletedEventEto", known);
        Assert.Equal(["P2 Pacs Two True"], await List(""));
    }
}
