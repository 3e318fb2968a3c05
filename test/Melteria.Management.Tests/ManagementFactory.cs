/*
 * Hosts the program in memory for the tests, each factory instance on its own freshly named
 * PostgreSQL database that DisposeAsync drops. ConfigureWebHost replaces e-mail sending, error
 * logging and a fixed set of outgoing distributed events with recorders whose queues the tests
 * read. Client builds HTTP clients that carry user, tenant and client identity in headers.
 * InTenantAsync opens a scope, switches tenant and commits a new unit of work; CreateTenantAsync
 * uses it twice, first inserting the tenant as host and then seeding inside the new tenant.
 * HttpJson sends JSON and parses replies into JToken.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Text;
using Dignite.Abp.Notifications;
using Melteria.Management.EventArgs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Volo.Abp.Data;
using Volo.Abp.Emailing;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;

namespace Melteria.Management.Tests;

/// <summary>The program on a throw-away PostgreSQL database; e-mail goes to a recorder, and the distributed events that
/// leave the service are recorded.</summary>
public class ManagementFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Only these event types get a recording handler; events of any other type are not captured.
    /// </summary>
    private static readonly Type[] RecordedEvents =
    [
        typeof(shared.PlatformUsers.SendCreatePlatformUser), typeof(shared.PlatformUsers.SendUpdatePlatformUser),
        typeof(shared.PlatformUsers.SendDeletePlatformUser), typeof(InsurerUserChangedEto), typeof(RealTimeNotifyEto)
    ];

    /// <summary>
    /// A new GUID per factory instance gives each test collection its own database, so collections
    /// share no rows.
    /// </summary>
    private readonly string _connectionString =
        $"Host=localhost;Port=5432;Database=melteria_test_{Guid.NewGuid():N};Username=postgres;Password=postgres";

    public ConcurrentQueue<MailMessage> Emails { get; } = new();
    public ConcurrentQueue<string> Errors { get; } = new();
    /// <summary>
    /// Read when the host is built, so entries must be added before the first client or service is
    /// requested.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", _connectionString);
        // Applied after the connection string, so a Settings entry with the same key replaces it.
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }
        builder.ConfigureLogging(logging => logging.AddProvider(new ErrorRecorder(Errors)));
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton<IEmailSender>(new EmailRecorder(Emails));
            // The open generic recorder is one singleton per closed type. The handler
            // registrations below resolve that same instance, which is what Events<T> reads back.
            services.AddSingleton(typeof(EventRecorder<>));
            foreach (var type in RecordedEvents)
            {
                var recorder = typeof(EventRecorder<>).MakeGenericType(type);
                services.AddSingleton(typeof(IDistributedEventHandler<>).MakeGenericType(type), sp => sp.GetRequiredService(recorder));
            }
        });
    }

    /// <summary>
    /// Resolves the same singleton the handlers feed, so it holds every event of T since the host
    /// started; for a type outside RecordedEvents it stays empty.
    /// </summary>
    public IReadOnlyCollection<T> Events<T>() => Services.GetRequiredService<EventRecorder<T>>().Events;

    /// <summary>
    /// user defaults to admin, and passing null for any argument omits its header. The headers sit
    /// on the client, so every request from it carries them.
    /// </summary>
    public HttpClient Client(string user = "admin", string tenant = null, string client = null)
    {
        var http = CreateClient();
        if (user != null) http.DefaultRequestHeaders.Add("X-User", user);
        if (tenant != null) http.DefaultRequestHeaders.Add("__tenant", tenant);
        if (client != null) http.DefaultRequestHeaders.Add("X-Client", client);
        return http;
    }

    /// <summary>Runs the action in a unit of work of its own scope, in the given tenant.</summary>
    public async Task<T> InTenantAsync<T>(Guid? tenantId, Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        // Disposed in reverse order of creation, after the unit of work; the tenant switch lasts
        // for the whole action.
        using var tenant = scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(tenantId);
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        var result = await action(scope.ServiceProvider);
        // Reached only if the action returns, so a throwing action leaves its changes uncommitted.
        await uow.CompleteAsync();
        return result;
    }

    /// <summary>A new tenant with its own "admin" role (every permission) and "admin" user, as a tenant's creation seeds them.</summary>
    public async Task<Guid> CreateTenantAsync(string name = null)
    {
        var id = Guid.NewGuid();
        // Inserted as host (tenant null) and saved at once so the seeding below, in its own unit
        // of work, finds it. The default name is t plus the first eight hex digits of the id.
        await InTenantAsync(null, sp => sp.GetRequiredService<ITenantRepository>().InsertAsync(new Tenant(id, name ?? "t" + id.ToString("N")[..8]), true));
        await InTenantAsync(id, async sp =>
        {
            // Runs every registered seed contributor inside the new tenant; the lambda returns 0
            // only because InTenantAsync needs a result.
            foreach (var contributor in sp.GetServices<IDataSeedContributor>()) await contributor.SeedAsync();
            return 0;
        });
        return id;
    }

    /// <summary>
    /// The host is disposed and the pools cleared first so no pooled connection holds the database.
    /// The drop then connects to the postgres database by swapping the name in the connection
    /// string, and FORCE ends any sessions still open.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        var database = new NpgsqlConnectionStringBuilder(_connectionString).Database;
        await using var connection = new NpgsqlConnection(_connectionString.Replace(database!, "postgres"));
        await connection.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection).ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Each closed type has one instance per host; Events is read concurrently with handler calls,
/// hence the concurrent queue.
/// </summary>
public class EventRecorder<T> : IDistributedEventHandler<T>
{
    public ConcurrentQueue<T> Events { get; } = new();

    public Task HandleEventAsync(T eventData)
    {
        Events.Enqueue(eventData);
        return Task.CompletedTask;
    }
}

public class EmailRecorder(ConcurrentQueue<MailMessage> emails) : IEmailSender
{
    public Task SendAsync(MailMessage mail, bool normalize = true)
    {
        emails.Enqueue(mail);
        return Task.CompletedTask;
    }
}

/// <summary>Records the messages that the program logs as errors or worse.</summary>
public class ErrorRecorder(ConcurrentQueue<string> errors) : ILoggerProvider, ILogger
{
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Only Error and Critical pass, here and in Log.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
    public void Dispose() { }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // formatter renders the message text, including its exception argument as the logger
        // supplies it; scopes are ignored since BeginScope returns null.
        if (IsEnabled(logLevel)) errors.Enqueue(formatter(state, exception));
    }
}

/// <summary>
/// Test classes in this collection share one ManagementFactory, and thus one host and one database.
/// </summary>
[CollectionDefinition(nameof(ManagementCollection))]
public class ManagementCollection : ICollectionFixture<ManagementFactory>;

public static class HttpJson
{
    public static async Task<(int Status, JToken Json)> SendJsonAsync(this HttpClient client, HttpMethod method, string url, object body = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, as on a 204 reply, gives null Json; a non-empty body must be JSON or
        // JToken.Parse throws.
        return ((int)response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
    }

    public static Task<(int Status, JToken Json)> GetJsonAsync(this HttpClient client, string url) => client.SendJsonAsync(HttpMethod.Get, url);

    public static Task<(int Status, JToken Json)> PostJsonAsync(this HttpClient client, string url, object body = null)
        => client.SendJsonAsync(HttpMethod.Post, url, body);

    public static Task<(int Status, JToken Json)> PutJsonAsync(this HttpClient client, string url, object body = null)
        => client.SendJsonAsync(HttpMethod.Put, url, body);

    public static Task<(int Status, JToken Json)> DeleteJsonAsync(this HttpClient client, string url)
        => client.SendJsonAsync(HttpMethod.Delete, url);

    /// <summary>Delivers an event from another service through the broker stand-in.</summary>
    public static Task<(int Status, JToken Json)> PublishEventAsync(this HttpClient client, string eventTypeName, object body)
        => client.PostJsonAsync("/api/stub/events/" + eventTypeName, body);
}
