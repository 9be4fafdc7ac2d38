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

    public Task AutoValidateAsync(int resultId) =>
        ActAsync(sandBox => sandBox.AutoValidateAsync(resultId), new AutoValidateEventArgs { ResultId = resultId });

    public Task AddCommentAsync(int resultId, string comment) =>
        ActAsync(sandBox => sandBox.AddCommentAsync(resultId, comment), new AddCommentEventArgs { ResultId = resultId, Comment = comment });

    public Task RerunAsync(int resultId) =>
        ActAsync(sandBox => sandBox.RerunAsync(resultId), new RerunEventArgs { ResultId = resultId });

    public Task StopTestAsync(string comment, int resultId) =>
        ActAsync(sandBox => sandBox.StopAsync(comment, null, null, resultId), new StopResultEventArgs { ResultId = resultId, Comment = comment });

    public Task StopSampleAsync(string comment, int sampleId) =>
        ActAsync(sandBox => sandBox.StopAsync(comment, null, sampleId, null), new StopSampleEventArgs { SampleId = sampleId, Comment = comment });

    public Task StopVisitAsync(string comment, long visitId) =>
        ActAsync(sandBox => sandBox.StopAsync(comment, visitId, null, null), new StopVisitEventArgs { VisitId = visitId, Comment = comment });

    /// <summary>The dry-run action on the sandbox, or the live one through the handlers and the bus.</summary>
    private async Task ActAsync<TEventArgs>(Func<ISandBoxAppService, Task> dryRunAction, TEventArgs eventArgs) where TEventArgs : TenantEventArgs
    {
        if (DryRun)
        {
            await dryRunAction(SandBoxAppService);
            return;
        }
        eventArgs.Tenant = CurrentTenant.Name ?? "";
        foreach (var handler in LazyServiceProvider.LazyGetRequiredService<IEnumerable<IActionHandler>>())
        {
            await handler.HandleAsync(eventArgs);
        }
        await DistributedEventBus.PublishAsync(eventArgs, onUnitOfWorkComplete: true);
    }
}
