/*
 * Registers the database context for SQLite with the Default connection string and creates the
 * schema when the application starts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

/// <summary>Keeps the data in SQLite (ConnectionStrings:Default); the schema is made at start.</summary>
[DependsOn(typeof(autovalidationDomainModule))]
public class autovalidationEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        context.Services.AddAbpDbContext<autovalidationDbContext>(options => options.UseSqlite(connectionString));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // A scope is needed because the context is resolved per scope. EnsureCreated creates the
        // database and tables only when none exist, and it does not change the schema of an
        // existing database.
        scope.ServiceProvider.GetRequiredService<autovalidationDbContext>().Database.EnsureCreated();
    }
}
