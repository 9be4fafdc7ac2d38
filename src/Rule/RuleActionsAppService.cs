using gardenor.lims.autovalidation.av.ActionHandlers;
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.SandBox;
using Volo.Abp.EventBus.Distributed;

namespace gardenor.lims.autovalidation.Rule;

/// <summary>
/// Live, each action builds its event args, hands them to every action handler, which updates the
/// stored result, and publishes them once the unit of work completes. After EnableDryRunAsync the
/// same actions go to the sandbox instead.
/// </summary>
public class RuleActionsAppService : autovalidationAppService, IRuleActionsAppService
{
    private bool DryRun;

    public IDistributedEventBus DistributedEventBus { get; set; } = default!;

    private ISandBoxAppService SandBoxAppService => LazyServiceProvider.LazyGetRequiredService<ISandBoxAppService>();

    public Task EnableDryRunAsync()
    {
        DryRun = true;
        return Task.CompletedTask;
    }

    public async Task AutoValidateAsync(int resultId)
    {
        if (DryRun)
        {
            await SandBoxAppService.AutoValidateAsync(resultId);
            return;
        }
        await RunAsync(new AutoValidateEventArgs { ResultId = resultId });
    }

    public async Task AddCommentAsync(int resultId, string comment)
    {
        if (DryRun)
        {
            await SandBoxAppService.AddCommentAsync(resultId, comment);
            return;
        }
        await RunAsync(new AddCommentEventArgs { ResultId = resultId, Comment = comment });
    }

    public async Task RerunAsync(int resultId)
    {
        if (DryRun)
        {
            await SandBoxAppService.RerunAsync(resultId);
            return;
        }
        await RunAsync(new RerunEventArgs { ResultId = resultId });
    }

    public async Task StopTestAsync(string comment, int resultId)
    {
        if (DryRun)
        {
            await SandBoxAppService.StopAsync(comment, null, null, resultId);
            return;
        }
        await RunAsync(new StopResultEventArgs { ResultId = resultId, Comment = comment });
    }

    public async Task StopSampleAsync(string comment, int sampleId)
    {
        if (DryRun)
        {
            await SandBoxAppService.StopAsync(comment, null, sampleId, null);
            return;
        }
        await RunAsync(new StopSampleEventArgs { SampleId = sampleId, Comment = comment });
    }

    public async Task StopVisitAsync(string comment, long visitId)
    {
        if (DryRun)
        {
            await SandBoxAppService.StopAsync(comment, visitId, null, null);
            return;
        }
        await RunAsync(new StopVisitEventArgs { VisitId = visitId, Comment = comment });
    }

    private async Task RunAsync<TEventArgs>(TEventArgs eventArgs) where TEventArgs : TenantEventArgs
    {
        eventArgs.Tenant = CurrentTenant.Name ?? "";
        foreach (var handler in LazyServiceProvider.LazyGetRequiredService<IEnumerable<IActionHandler>>())
        {
            await handler.HandleAsync(eventArgs);
        }
        await DistributedEventBus.PublishAsync(eventArgs, onUnitOfWorkComplete: true);
    }
}
