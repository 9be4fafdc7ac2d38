/*
 * Boots the application in-process once for the whole test collection. Its default connection
 * string points at a fresh database file in the temp folder, and telemetry is switched off. Tests
 * reach the host either over HTTP through the shared client or through services resolved in a new
 * scope with its own unit of work. The helpers build lab data in the order the API needs: tests
 * first, then an instrument linking them by their stored ids, then results naming instrument and
 * test by their external ids. Dispose shuts the host down before deleting the database file.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.Tests;

/// <summary>The program as Program.cs builds it, on its own database file, without a broker unless one runs.</summary>
public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// The Guid in the name gives every fixture its own file, so separate test runs never share a
    /// database.
    /// </summary>
    private readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), $"autovalidation-test-{Guid.NewGuid():N}.db");
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public HostFixture()
    {
        // These variables are process-wide and must be set before CreateClient builds the host,
        // which reads configuration at build time; a double underscore maps to the ":" section
        // separator in .NET configuration.
        Environment.SetEnvironmentVariable("ConnectionStrings__Default", $"Data Source={DatabaseFile}");
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    /// <summary>Runs the call in a scope and unit of work, as a handled event is run.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> call)
    {
        using var scope = Factory.Services.CreateScope();
        // requiresNew opens a fresh unit of work even under an ambient one, and CompleteAsync
        // saves what the call changed; if the call throws, CompleteAsync is skipped and the unit
        // of work is disposed uncompleted.
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        var result = await call(scope.ServiceProvider);
        await uow.CompleteAsync();
        return result;
    }

    public async Task<T> PostAsync<T>(string url, object body)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        // A non-success status throws here, so tests that expect a refusal post through Client
        // directly instead.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public Task<TestDto> CreateTestAsync(int glabTestId, string name, bool isActive = true) =>
        PostAsync<TestDto>("/api/app/test", new CreateTestDto { GlabTestId = glabTestId, Name = name, IsActive = isActive, AVActive = true });

    /// <summary>An instrument that runs the given tests, all switched on for auto-validation.</summary>
    public async Task<InstrumentDto> SetUpLabAsync(int glabInstrumentId, params (int GlabTestId, string Name)[] tests)
    {
        var links = new List<CreateTestInstrumentDto>();
        foreach (var test in tests)
        {
            // Each test is stored first because the link needs the stored test's Guid Id, not its
            // external id.
            links.Add(new CreateTestInstrumentDto { TestId = (await CreateTestAsync(test.GlabTestId, test.Name)).Id, IsActive = true, AVActive = true });
        }
        return await PostAsync<InstrumentDto>("/api/app/instrument", new CreateInstrumentDto
        {
            GlabInstrumentId = glabInstrumentId, Name = $"Analyser {glabInstrumentId}", IsActive = true, AVActive = true, TestInstrumentDtos = links
        });
    }

    /// <summary>A resulted result of the visit, stored through the HTTP API.</summary>
    public Task<ResultDataDto> StoreResultAsync(long visitId, int resultId, int glabInstrumentId, int glabTestId, string testName, string result,
        Action<CreateUpdateResultDataDto>? change = null)
    {
        var input = new CreateUpdateResultDataDto
        {
            VisitId = visitId, SampleId = (int)visitId, ResultId = resultId, InstrumentId = glabInstrumentId, TestId = glabTestId, TestName = testName,
            Result = result, TestStatusId = (int)TestStatusEnum.Resulted, ResultDate = DateTime.Now, LowRange = 70, HighRange = 110
        };
        // The change runs after the defaults, so a caller can override any of them, such as
        // SampleId or the status.
        change?.Invoke(input);
        return PostAsync<ResultDataDto>("/api/app/result-data", input);
    }

    public void Dispose()
    {
        Factory.Dispose();
        // The factory is disposed first so the host lets go of the file before it is deleted.
        File.Delete(DatabaseFile);
    }
}

/// <summary>
/// Every class in this collection shares one fixture and one database, which is why each test uses
/// its own range of external ids.
/// </summary>
[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
