/*
 * Builds the web host on Autofac, loads and initializes the autovalidationHostModule services,
 * then maps controllers and serves requests until shutdown.
 */
using gardenor.lims.autovalidation;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseAutofac();
await builder.Services.AddApplicationAsync<autovalidationHostModule>();

var app = builder.Build();
await app.InitializeApplicationAsync();
app.MapControllers();
await app.RunAsync();

public partial class Program
{
}
