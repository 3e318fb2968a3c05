// Stand-in for ABP Framework (Volo.Abp.AspNetCore.Mvc, Volo.Abp.AspNetCore.MultiTenancy) and for the auth server, which is not
// rebuilt: the application services served over HTTP like ABP's conventional controllers (unit of work, [Authorize],
// FluentValidation, ABP's error answers, JSON through Newtonsoft), the tenant from the "__tenant" header, a plain sign-in
// scheme (user from "X-User", service client from "X-Client"), the permission-management route and the broker's inbound side.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using FluentValidation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Volo.Abp.Validation;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddRouting();
            context.Services.AddAuthentication(StubAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, StubAuthenticationHandler>(StubAuthenticationHandler.SchemeName, null);
        }
    }

    public static class AbpApplicationBuilderExtensions
    {
        /// <summary>The request pipeline: culture, tenant, sign-in, then the application services and the stand-in routes.</summary>
        public static void UseAbpStandIn(this IApplicationBuilder app)
        {
            var languages = app.ApplicationServices.GetRequiredService<IOptions<AbpLocalizationOptions>>().Value.Languages;
            if (languages.Count > 0)
            {
                app.UseRequestLocalization(o => o
                    .SetDefaultCulture(languages[0].CultureName)
                    .AddSupportedCultures(languages.Select(l => l.CultureName).ToArray())
                    .AddSupportedUICultures(languages.Select(l => l.UiCultureName).ToArray()));
            }
            app.Use(ResolveTenantAsync);
            app.UseAuthentication();
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                ConventionalEndpoints.Map(endpoints);
                endpoints.MapGet("/api/permission-management/permissions", context => ConventionalEndpoints.InvokeAsync(
                    context, typeof(IPermissionAppService), typeof(IPermissionAppService).GetMethod(nameof(IPermissionAppService.GetAsync))!, "GET"));
                endpoints.MapPost("/api/stub/events/{eventTypeName}", PublishEventAsync);
            });
        }

        private static async Task ResolveTenantAsync(HttpContext context, Func<Task> next)
        {
            // Only the "__tenant" header is read here; ABP's default resolvers also take the
            // tenant from the signed-in user, the query string, the form, the route and a cookie.
            var header = context.Request.Headers["__tenant"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(header))
            {
                await next();
                return;
            }
            var store = context.RequestServices.GetRequiredService<ITenantStore>();
            var tenant = Guid.TryParse(header, out var id) ? await store.FindAsync(id) : await store.FindAsync(header);
            if (tenant == null)
            {
                await ConventionalEndpoints.WriteErrorAsync(context, new EntityNotFoundException(typeof(TenantConfiguration), header));
                return;
            }
            using (context.RequestServices.GetRequiredService<ICurrentTenant>().Change(tenant.Id, tenant.Name))
            {
                await next();
            }
        }

        /// <summary>An event from another service, as the broker would deliver it: published on the distributed bus.</summary>
        private static async Task PublishEventAsync(HttpContext context)
        {
            var name = (string)context.GetRouteValue("eventTypeName")!;
            var eventType = context.RequestServices.GetRequiredService<AbpModuleList>().Assemblies
                .Append(typeof(AbpAspNetCoreMvcModule).Assembly)
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == name && t.IsClass);
            if (eventType == null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            await context.RequestServices.GetRequiredService<IDistributedEventBus>()
                .PublishAsync(eventType, JsonConvert.DeserializeObject(body, eventType)!, onUnitOfWorkComplete: false);
            context.Response.StatusCode = StatusCodes.Status202Accepted;
        }
    }

    public static class ConventionalEndpoints
    {
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        private static readonly (string Verb, string[] Prefixes)[] Verbs =
        [
            ("GET", ["GetList", "GetAll", "Get"]),
            ("PUT", ["Put", "Update"]),
            ("DELETE", ["Delete", "Remove"]),
            ("POST", ["Create", "Add", "Insert", "Post"]),
            ("PATCH", ["Patch"])
        ];

        /// <summary>Each application service of the modules' assemblies (the stand-ins' aside) at /api/app/&lt;kebab name&gt;:
        /// verb from the method's prefix (else POST), the rest of its name as the action, "id" in the path.</summary>
        public static void Map(IEndpointRouteBuilder endpoints)
        {
            var taken = new HashSet<string>();
            // Unlike ABP, this stub does not let [RemoteService(false)] exclude a service or
            // method, and it ignores route or [HttpGet]-style attributes on methods, so the verb
            // and route come from the names alone.
            var serviceTypes = endpoints.ServiceProvider.GetRequiredService<AbpModuleList>().Assemblies
                .Where(a => a != typeof(ApplicationService).Assembly)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IApplicationService).IsAssignableFrom(t));
            foreach (var type in serviceTypes)
            {
                var controller = "api/app/" + Kebab(RemoveSuffix(type.Name, "AppService", "ApplicationService"));
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => !m.IsSpecialName && typeof(ApplicationService).IsAssignableFrom(m.DeclaringType) && m.DeclaringType != typeof(ApplicationService));
                foreach (var method in methods)
                {
                    var name = RemoveSuffix(method.Name, "Async");
                    var (verb, prefixes) = Verbs.FirstOrDefault(v => v.Prefixes.Any(name.StartsWith));
                    verb ??= "POST";
                    var action = prefixes?.Where(name.StartsWith).Select(p => name.Substring(p.Length)).First() ?? name;
                    var route = controller + (method.GetParameters().Any(p => p.Name == "id") ? "/{id}" : "") + (action.Length > 0 ? "/" + Kebab(action) : "");
                    if (!taken.Add(verb + " " + route))
                    {
                        route += "/" + Kebab(name);
                        taken.Add(verb + " " + route);
                    }
                    endpoints.MapMethods(route, [verb], context => InvokeAsync(context, type, method, verb));
                }
            }
        }

        public static async Task InvokeAsync(HttpContext context, Type serviceType, MethodInfo method, string verb)
        {
            var services = context.RequestServices;
            try
            {
                object result;
                using (var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true, isTransactional: verb != "GET"))
                {
                    var service = services.GetRequiredService(serviceType);
                    var implementation = service.GetType().GetMethod(method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray()) ?? method;
                    await AuthorizeAsync(context, service.GetType(), implementation);
                    var arguments = await BindAsync(context, method, verb);
                    await ValidateAsync(services, arguments);
                    var task = (Task)implementation.Invoke(service, arguments)!;
                    await task;
                    result = implementation.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                    await uow.CompleteAsync();
                }
                if (result == null)
                {
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result, JsonSettings));
            }
            catch (Exception exception)
            {
                await WriteErrorAsync(context, exception is TargetInvocationException { InnerException: not null } t ? t.InnerException : exception);
            }
        }

        private static async Task AuthorizeAsync(HttpContext context, Type type, MethodInfo method)
        {
            if (method.GetCustomAttributes<AllowAnonymousAttribute>(true).Any())
            {
                return;
            }
            // Only each attribute's Policy is checked here, and its Roles and
            // AuthenticationSchemes are ignored, whereas ABP combines all of them into one policy.
            // ABP also enforces these attributes on every call through its interceptor, not only
            // on HTTP requests.
            var attributes = type.GetCustomAttributes<AuthorizeAttribute>(true).Concat(method.GetCustomAttributes<AuthorizeAttribute>(true)).ToList();
            if (attributes.Count == 0)
            {
                return;
            }
            if (context.User.Identity?.IsAuthenticated != true)
            {
                throw new AbpAuthorizationException("Authorization failed! The user is not authenticated.");
            }
            var checker = context.RequestServices.GetRequiredService<IAbpAuthorizationService>();
            foreach (var policy in attributes.Select(a => a.Policy).Where(p => !string.IsNullOrEmpty(p)))
            {
                await checker.CheckAsync(policy!);
            }
        }

        private static async Task<object[]> BindAsync(HttpContext context, MethodInfo method, string verb)
        {
            var query = context.Request.Query;
            var arguments = new List<object>();
            foreach (var parameter in method.GetParameters())
            {
                var type = parameter.ParameterType;
                if (parameter.Name == "id" && context.GetRouteValue("id") is string id)
                {
                    arguments.Add(Convert(id, type));
                }
                else if (IsSimple(type))
                {
                    var value = query.FirstOrDefault(q => string.Equals(q.Key, parameter.Name, StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();
                    arguments.Add(value != null ? Convert(value, type)
                        : parameter.HasDefaultValue ? parameter.DefaultValue
                        : type.IsValueType ? Activator.CreateInstance(type) : null);
                }
                else if (verb is "POST" or "PUT" or "PATCH")
                {
                    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    arguments.Add(string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject(body, type, JsonSettings));
                }
                else
                {
                    arguments.Add(FromQuery(query, type));
                }
            }
            return arguments.ToArray();
        }

        /// <summary>A complex input of a GET or DELETE: its properties from the query string (repeated keys for lists).</summary>
        private static object FromQuery(IQueryCollection query, Type type)
        {
            var json = new JObject();
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var values = query.FirstOrDefault(q => string.Equals(q.Key, property.Name, StringComparison.OrdinalIgnoreCase)).Value;
                if (values.Count == 0)
                {
                    continue;
                }
                var elementType = property.PropertyType.IsArray ? property.PropertyType.GetElementType()
                    : property.PropertyType.IsGenericType && !IsSimple(property.PropertyType) ? property.PropertyType.GetGenericArguments()[0] : null;
                json[property.Name] = elementType != null
                    ? new JArray(values.Select(v => JToken.FromObject(Convert(v!, elementType)!)))
                    : JToken.FromObject(Convert(values[0]!, property.PropertyType)!);
            }
            return json.ToObject(type);
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal)
                   || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        private static object Convert(string value, Type type)
            => TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type).ConvertFromInvariantString(value);

        /// <summary>
        /// Only FluentValidation validators run here; ABP also validates data annotations such as
        /// [Required] and IValidatableObject on its inputs.
        /// </summary>
        private static async Task ValidateAsync(IServiceProvider services, object[] arguments)
        {
            var errors = new List<ValidationResult>();
            foreach (var argument in arguments.Where(a => a != null && !IsSimple(a.GetType())))
            {
                if (services.GetService(typeof(IValidator<>).MakeGenericType(argument.GetType())) is IValidator validator)
                {
                    var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                    errors.AddRange(result.Errors.Select(e => new ValidationResult(e.ErrorMessage, [e.PropertyName])));
                }
            }
            if (errors.Count > 0)
            {
                throw new AbpValidationException("Your request is not valid!", errors);
            }
        }

        /// <summary>ABP's error answer: {"error":{"code","message","details","validationErrors"}} with its status code.</summary>
        public static async Task WriteErrorAsync(HttpContext context, Exception exception)
        {
            // ABP's status finder also honours exceptions that carry their own HTTP status code
            // and maps concurrency conflicts to 409 and NotImplementedException to 501; in this
            // stub all of these give 500.
            var (status, message) = exception switch
            {
                AbpAuthorizationException when context.User.Identity?.IsAuthenticated != true => (401, exception.Message),
                AbpAuthorizationException => (403, exception.Message),
                AbpValidationException => (400, exception.Message),
                EntityNotFoundException => (404, exception.Message),
                BusinessException => (403, exception.Message),
                _ => (500, "An internal error occurred during your request!")
            };
            if (status == 500)
            {
                context.RequestServices.GetRequiredService<ILogger<AbpAspNetCoreMvcModule>>().LogError(exception, "Unhandled exception");
            }
            var validationErrors = (exception as AbpValidationException)?.ValidationErrors
                .Select(e => new { message = e.ErrorMessage, members = e.MemberNames.ToArray() }).ToArray();
            var error = new
            {
                code = (exception as BusinessException)?.Code,
                message,
                details = validationErrors == null ? (exception as BusinessException)?.Details
                    : "The following errors were detected during validation.\r\n" + string.Concat(validationErrors.Select(e => $" - {e.message}\r\n")),
                validationErrors
            };
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(JsonConvert.SerializeObject(new { error }));
        }

        private static string RemoveSuffix(string value, params string[] suffixes)
            => suffixes.FirstOrDefault(value.EndsWith) is { } suffix ? value[..^suffix.Length] : value;

        private static string Kebab(string value)
            => string.Concat(value.Select((c, i) => char.IsUpper(c) && i > 0 ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
    }

    /// <summary>The sign-in stand-in: "X-User" names a user of the current tenant (its id, names, tenant and roles become the
    /// principal; an unknown or inactive user is not signed in), "X-Client" names a service client (no user).</summary>
    public class StubAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        IUnitOfWorkManager unitOfWorkManager, IIdentityUserRepository userRepository, IIdentityRoleRepository roleRepository)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "Stub";

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var userName = Request.Headers["X-User"].FirstOrDefault();
            var clientId = Request.Headers["X-Client"].FirstOrDefault();
            var claims = new List<Claim>();
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                claims.Add(new Claim(AbpClaimTypes.ClientId, clientId));
            }
            if (!string.IsNullOrWhiteSpace(userName))
            {
                using var uow = unitOfWorkManager.Begin(requiresNew: true);
                var user = await (await userRepository.WithDetailsAsync(u => u.Roles))
                    .FirstOrDefaultAsync(u => u.NormalizedUserName == userName.ToUpperInvariant());
                if (user == null || !user.IsActive)
                {
                    return AuthenticateResult.Fail("Unknown or inactive user " + userName);
                }
                var roleIds = user.Roles.Select(r => r.RoleId).ToList();
                var roles = await (await roleRepository.GetQueryableAsync()).Where(r => roleIds.Contains(r.Id)).Select(r => r.Name).ToListAsync();
                claims.Add(new Claim(AbpClaimTypes.UserId, user.Id.ToString()));
                claims.Add(new Claim(AbpClaimTypes.UserName, user.UserName));
                claims.Add(new Claim(AbpClaimTypes.Name, user.Name ?? ""));
                claims.Add(new Claim(AbpClaimTypes.SurName, user.Surname ?? ""));
                claims.Add(new Claim(AbpClaimTypes.Email, user.Email ?? ""));
                if (user.TenantId.HasValue)
                {
                    claims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.ToString()!));
                }
                claims.AddRange(roles.Select(r => new Claim(AbpClaimTypes.Role, r)));
            }
            return claims.Count == 0
                ? AuthenticateResult.NoResult()
                : AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
        }
    }
}
