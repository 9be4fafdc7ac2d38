using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using gardenor.lims.autovalidation.Test;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.Tests;

/// <summary>The program as Program.cs builds it, on its own database file, without a broker unless one runs.</summary>
public sealed class HostFixture : IDisposable
{
    private readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), $"autovalidation-test-{Guid.NewGuid():N}.db");
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public HostFixture()
    {
        Environment.SetEnvironmentVariable("ConnectionStrings__Default", $"Data Source={DatabaseFile}");
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    /// <summary>Runs the call in a scope and unit of work, as a handled event is run.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> call)
    {
        using var scope = Factory.Services.CreateScope();
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        var result = await call(scope.ServiceProvider);
        await uow.CompleteAsync();
        return result;
    }

    public async Task<T> PostAsync<T>(string url, object body)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public Task<TestDto> CreateTestAsync(int glabTestId, string name, bool isActive = true) =>
        PostAsync<TestDto>("/api/app/test", new CreateTestDto { GlabTestId = glabTestId, Name = name, IsActive = isActive, AVActive = true });

    public void Dispose()
    {
        Factory.Dispose();
        File.Delete(DatabaseFile);
    }
}

[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
