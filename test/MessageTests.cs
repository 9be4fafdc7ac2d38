/*
 * Feeds integration events into the host the way the ABP RabbitMQ distributed event bus delivers
 * them. TriggerHandlersAsync is called with the event type's full name and its Newtonsoft JSON, so
 * handlers run without any broker. State is then read back through application services in a fresh
 * scope. The tests cover adding, editing and deleting tests, instruments and test–instrument
 * links; creating and then updating results keyed by ResultId; and refusing a result for a test
 * its instrument does not run. Only the last test needs a reachable broker: it publishes a result
 * to the configured exchange and waits for the stop event that the failed validation publishes.
 */
using System.Net.Http.Json;
using System.Text;
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.Validation;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class MessageTests(HostFixture host)
{
    /// <summary>Hands the event to its handlers as the bus does for a message from the broker.</summary>
    private Task HandleAsync(object eventData) =>
        host.Factory.Services.GetRequiredService<RabbitMqDistributedEventBus>().TriggerHandlersAsync(eventData.GetType().FullName!, JsonConvert.SerializeObject(eventData));

    /// <summary>
    /// These lookups return null for an unknown external id, which the delete assertions rely on.
    /// </summary>
    private Task<TestDto?> TestAsync(int glabTestId) => host.InScopeAsync(sp => sp.GetRequiredService<ITestAppService>().GetByGlabTestIdAsync(glabTestId));

    private Task<InstrumentDto?> InstrumentAsync(int glabInstrumentId) => host.InScopeAsync(sp => sp.GetRequiredService<IInstrumentAppService>().GetByGlabInstrumentIdAsync(glabInstrumentId));

    private async Task<Dictionary<int, bool>> LinksAsync(int glabInstrumentId) =>
        (await InstrumentAsync(glabInstrumentId))!.TestInstrument.ToDictionary(x => x.GlabTestId, x => x.IsActive);

    [Fact]
    public async Task Test_events_add_edit_or_create_and_delete_a_test()
    {
        var add = new AddTestEventArgs { Tenant = "lab", TestId = 10001, Name = "Lipase", IsActive = true, SampleTypeId = 3 };
        await HandleAsync(add);
        Assert.Equal("Lipase", (await TestAsync(10001))!.Name);
        // Replaying the same add event throws instead of being ignored, so an event for an
        // existing external id is refused.
        await Assert.ThrowsAsync<AbpValidationException>(() => HandleAsync(add));

        await HandleAsync(new EditTestEventArgs { Tenant = "lab", TestId = 10001, Name = "Lipase (serum)", IsActive = true, SampleTypeId = 3 });
        var lipase = await TestAsync(10001);
        // After the edit event the test's name and sample type have changed and its AVActive reads
        // false.
        Assert.Equal(("Lipase (serum)", 3, false), (lipase!.Name, lipase.SampleTypeId, lipase.AVActive!.Value));

        // An edit for an external id that is not stored creates the test.
        await HandleAsync(new EditTestEventArgs { Tenant = "lab", TestId = 10002, Name = "Amylase", IsActive = true });
        Assert.Equal("Amylase", (await TestAsync(10002))!.Name);

        await HandleAsync(new DeleteTestEventArgs { Tenant = "lab", TestId = 10002 });
        Assert.Null(await TestAsync(10002));
    }

    [Fact]
    public async Task Instrument_events_add_edit_or_create_and_delete_an_instrument_keeping_its_links()
    {
        await host.SetUpLabAsync(10100, (10101, "Troponin101"));
        // The instrument was created over HTTP; the edit changes its name and branch, while
        // AVActive stays true and its one link survives.
        await HandleAsync(new EditInstrumentEventArgs { Tenant = "lab", InstrumentId = 10100, Name = "Renamed 10100", IsActive = true, Branch = "East" });
        var renamed = await InstrumentAsync(10100);
        Assert.Equal(("Renamed 10100", "East", true), (renamed!.Name, renamed.Branch, renamed.AVActive!.Value));
        Assert.Single(renamed.TestInstrument);

        var add = new AddInstrumentEventArgs { Tenant = "lab", InstrumentId = 10110, Name = "Added 10110", IsActive = true };
        await HandleAsync(add);
        Assert.Equal("Added 10110", (await InstrumentAsync(10110))!.Name);
        await Assert.ThrowsAsync<AbpValidationException>(() => HandleAsync(add));
        // An unknown tenant name throws EntityNotFoundException, and the next assertion shows
        // nothing was stored for it.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => HandleAsync(new AddInstrumentEventArgs { Tenant = "nowhere", InstrumentId = 10130, Name = "Unknown tenant", IsActive = true }));
        Assert.Null(await InstrumentAsync(10130));

        // As with tests, an edit for an unknown instrument creates it.
        await HandleAsync(new EditInstrumentEventArgs { Tenant = "lab", InstrumentId = 10120, Name = "Created 10120", IsActive = true });
        Assert.Equal("Created 10120", (await InstrumentAsync(10120))!.Name);

        await HandleAsync(new DeleteInstrumentEventArgs { Tenant = "lab", InstrumentId = 10120 });
        Assert.Null(await InstrumentAsync(10120));
    }

    [Fact]
    public async Task Test_instrument_events_add_switch_or_create_and_delete_links()
    {
        await host.SetUpLabAsync(10200, (10201, "Ck201"));
        await host.CreateTestAsync(10202, "Ldh202");
        await host.CreateTestAsync(10203, "Ast203");
        // The add event links two records by their external ids, so both the instrument and the
        // test must already exist.
        await HandleAsync(new AddTestInstrumentEventArgs { Tenant = "lab", InstrumentId = 10200, TestId = 10202, IsActive = true });
        Assert.Equal(new Dictionary<int, bool> { [10201] = true, [10202] = true }, await LinksAsync(10200));

        // An edit for an existing link only switches its IsActive, here to false.
        await HandleAsync(new EditTestInstrumentEventArgs { Tenant = "lab", InstrumentId = 10200, TestId = 10201, IsActive = false });
        Assert.Equal(new Dictionary<int, bool> { [10201] = false, [10202] = true }, await LinksAsync(10200));

        // An edit for a test that is not linked yet creates the link.
        await HandleAsync(new EditTestInstrumentEventArgs { Tenant = "lab", InstrumentId = 10200, TestId = 10203, IsActive = true });
        Assert.Equal(new Dictionary<int, bool> { [10201] = false, [10202] = true, [10203] = true }, await LinksAsync(10200));

        // Deleting removes only the named link and leaves the other two as they were.
        await HandleAsync(new DeleteTestInstrumentEventArgs { Tenant = "lab", InstrumentId = 10200, TestId = 10202 });
        Assert.Equal(new Dictionary<int, bool> { [10201] = false, [10203] = true }, await LinksAsync(10200));
    }

    [Fact]
    public async Task Result_events_create_then_update_by_ResultId_and_status_7_clears_comment_and_AV_status()
    {
        await host.SetUpLabAsync(10300, (10301, "Ggt301"));
        var message = new ResultDataEventArgs { Tenant = "lab", VisitId = 103, SampleId = 103, ResultId = 10301, InstrumentId = 10300, TestId = 10301, TestName = "Ggt301", Result = "30", TestStatusId = 4 };
        // The first delivery creates the result row.
        await HandleAsync(message);
        // AutoValidateAsync, keyed by ResultId, sets the row to InProgress; the next delivery must
        // keep that status.
        await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().AutoValidateAsync(10301));

        message.Result = "31";
        // Redelivery with the same ResultId updates the one existing row; Assert.Single shows no
        // second row was added, and the tenant comes from the message.
        await HandleAsync(message);
        var updated = Assert.Single(await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(103)));
        Assert.Equal(("31", (byte)AVStatusEnum.InProgress, "lab"), (updated.Result, updated.AVStatusId, updated.Tenant));

        message.TestStatusId = 7;
        // Status 7 is asserted to reset the comment to empty and the AV status to None.
        await HandleAsync(message);
        var rerun = Assert.Single(await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(103)));
        Assert.Equal(("", (byte)AVStatusEnum.None), (rerun.Comment, rerun.AVStatusId));
    }

    [Fact]
    public async Task A_result_event_for_a_test_its_instrument_does_not_run_is_refused_as_over_HTTP()
    {
        // The instrument has no tests, and the test is stored but never linked to it.
        await host.SetUpLabAsync(10500);
        await host.CreateTestAsync(10501, "Ferritin501");
        // The handler throws the same validation exception that the HTTP API raises, and nothing
        // is stored for the visit.
        await Assert.ThrowsAsync<AbpValidationException>(() => HandleAsync(new ResultDataEventArgs { Tenant = "lab", VisitId = 105, SampleId = 105, ResultId = 10501, InstrumentId = 10500, TestId = 10501, TestName = "Ferritin501", TestStatusId = 2 }));
        Assert.Empty(await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(105)));
    }

    [Fact]
    public async Task Through_the_broker_a_published_result_is_stored_and_its_failed_validation_publishes_a_stop()
    {
        var configuration = host.Factory.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        var exchange = configuration["RabbitMQ:EventBus:ExchangeName"]!;
        await using var connection = await new ConnectionFactory { HostName = configuration["RabbitMQ:Connections:Default:HostName"]! }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The exchange is declared as direct and durable; RabbitMQ rejects a redeclaration whose
        // properties differ from the existing exchange.
        await channel.ExchangeDeclareAsync(exchange, ExchangeType.Direct, durable: true);
        // An empty name makes the server choose one; the queue is exclusive and auto-deleted, so
        // it disappears with this connection.
        var stops = (await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true)).QueueName;
        // The queue is bound before anything is published, so no stop event can be routed past it.
        await channel.QueueBindAsync(stops, exchange, typeof(StopResultEventArgs).FullName!);
        await host.SetUpLabAsync(10400, (10401, "Lactate401"));
        var message = new ResultDataEventArgs { Tenant = "lab", VisitId = 104, SampleId = 104, ResultId = 10401, InstrumentId = 10400, TestId = 10401, TestName = "Lactate401", TestStatusId = 2 };

        ResultDataDto? stored = null;
        // The result is republished every 500 ms, up to 60 times (about 30 seconds), because the
        // host's consumer may not be listening yet; a repeat only updates the same row by
        // ResultId.
        for (var attempt = 0; attempt < 60 && stored == null; attempt++)
        {
            await channel.BasicPublishAsync(exchange, typeof(ResultDataEventArgs).FullName!, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            await Task.Delay(500);
            stored = (await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(104))).SingleOrDefault();
        }
        Assert.NotNull(stored);
        (await host.Client.PostAsJsonAsync("/api/app/auto-validator/validate", stored)).EnsureSuccessStatusCode();

        BasicGetResult? stop = null;
        // The queue is polled up to 20 times with 250 ms pauses; autoAck removes each message as
        // it is fetched.
        for (var attempt = 0; attempt < 20 && stop == null; attempt++)
        {
            stop = await channel.BasicGetAsync(stops, autoAck: true);
            await Task.Delay(stop == null ? 250 : 0);
        }
        // The body is UTF-8 JSON, and its ResultId must be the published result's id.
        Assert.Equal(10401, JsonConvert.DeserializeObject<StopResultEventArgs>(Encoding.UTF8.GetString(stop!.Body.Span))!.ResultId);
    }
}
