using Melteria.Management;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddApplication<ManagementHostModule>();
var app = builder.Build();
await app.InitializeApplicationAsync();
await app.RunAsync();

public partial class Program;
