using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.av;

public interface ISettingAppService : IApplicationService
{
    /// <summary>The value of Settings:&lt;name&gt; in the configuration; null when it is not set.</summary>
    Task<string?> GetSettingAsync(string name);
}

public class SettingAppService : autovalidationAppService, ISettingAppService
{
    private readonly IConfiguration Configuration;

    public SettingAppService(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public Task<string?> GetSettingAsync(string name) => Task.FromResult(Configuration[$"Settings:{name}"]);
}

public interface IAutoValidatorAppService : IApplicationService
{
    /// <summary>Runs the validator chain on the result; a failing link stops the stored result.</summary>
    Task ValidateAsync(ResultDataDto? data);
}
