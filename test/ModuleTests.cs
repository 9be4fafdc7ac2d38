using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation.Tests;

[DependsOn(typeof(autovalidationApplicationModule), typeof(autovalidationEntityFrameworkCoreModule))]
public class ApplicationTestModule : AbpModule
{
}

public class ModuleTests
{
    [Fact]
    public async Task Application_module_builds_and_resolves_its_app_services()
    {
        using var application = await AbpApplicationFactory.CreateAsync<ApplicationTestModule>(options =>
        {
            options.UseAutofac();
            options.Services.ReplaceConfiguration(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Default"] = "Data Source=:memory:" })
                .Build());
        });
        await application.InitializeAsync();

        using var scope = application.ServiceProvider.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<InstrumentAppService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<TestAppService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<RuleAppService>());
        Assert.IsType<SandBoxAppService>(scope.ServiceProvider.GetRequiredService<ISandBoxAppService>());
    }
}
