/*
 * Builds the web host around ManagementHostModule, initializes the modules, then serves requests
 * until stopped.
 */
using Melteria.Management;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddApplication<ManagementHostModule>(builder.Configuration);
var app = builder.Build();
await app.InitializeApplicationAsync();
await app.RunAsync();

public partial class Program;
