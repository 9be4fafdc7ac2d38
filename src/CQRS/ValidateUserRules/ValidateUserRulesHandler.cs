/*
 * Runs user-defined rules against all result data of a visit. Each rule runs in its own DI scope
 * and a new transactional unit of work. Normally it loads the active rules that affect the test by
 * name and reads live result data. In dry-run mode it loads only the rule named by RuleId and
 * reads sandbox data converted to result data. For each rule the shared language manager parses
 * the expression and walks it with a listener taken from that rule's scope.
 */
using System.Data;
using gardenor.lims.autovalidation.antlr;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.Rule.RuleInterpreter;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.StaticMapping;
using gardenor.lims.common;
using Volo.Abp.EventBus.Distributed;

namespace gardenor.lims.autovalidation.CQRS.ValidateUserRules;

public sealed class ValidateUserRulesHandler : Mediator.ICommandHandler<ValidateUserRulesCommand, ExecutionResult>
{
    private readonly IRuleAppService RuleAppService;
    private readonly IServiceScopeFactory ServiceScopeFactory;
    private readonly IResultDataAppService ResultDataAppService;
    private readonly GardenorQueryLanguageManager LanguageManager;
    private readonly ILogger<ValidateUserRulesHandler> Logger;
    private readonly ISandBoxAppService SandBoxAppService;

    public ValidateUserRulesHandler(IRuleAppService ruleAppService, IServiceScopeFactory serviceScopeFactory, ILogger<ValidateUserRulesHandler> logger, IResultDataAppService resultDataAppService,
        GardenorQueryLanguageManager languageManager,ISandBoxAppService sandBoxAppService)
    {
        RuleAppService = ruleAppService;
        ServiceScopeFactory = serviceScopeFactory;
        Logger = logger;
        ResultDataAppService = resultDataAppService;
        LanguageManager = languageManager;
        SandBoxAppService = sandBoxAppService;
    }
    public async ValueTask<ExecutionResult> Handle(ValidateUserRulesCommand command, CancellationToken cancellationToken)
    {
        List<RuleDto>? rules = null;
        if (command.DryRun)
        {
            // Dry runs need RuleId set; reading Value on a null Guid? throws
            // InvalidOperationException.
            rules = [await RuleAppService.GetAsync(command.RuleId.Value).ConfigureAwait(false)];
        }
        else
        {
            // Only active rules whose affected tests include this test's name are fetched, capped
            // at 1000 per call.
            var result = await RuleAppService.GetListAsync(new RuleGetListDto()
            {
                AffectedTests = [command.TestDto.Name],
                MaxResultCount = 1000,
                IsActive = true,
            }).ConfigureAwait(false);
            
            rules = result.Items.ToList();
        }
        Logger.LogDebug("ValidateUserRulesHandler: will work on this rules {rules}",rules);
        List<ExecutionResult> result1 = new();
        foreach (RuleDto rule in rules)
        {

            Logger.LogDebug("ValidateUserRulesHandler: start processing rule {rule}", rule);
            // A fresh scope per rule means the unit of work and listener below belong to this rule
            // alone. Because each unit of work is new and transactional, one rule's changes commit
            // or roll back independently of the others.
            using var scope = ServiceScopeFactory.CreateScope();
            var uow = scope.ServiceProvider.GetService<Volo.Abp.Uow.IUnitOfWorkManager>()!
                .Begin(requiresNew: true, isTransactional: true, isolationLevel:IsolationLevel.ReadUncommitted);
            try
            {
                // Saving is tied to completion, so changes are written only when CompleteAsync
                // below runs.
                uow.OnCompleted(async () =>
                {
                    await uow.SaveChangesAsync().ConfigureAwait(false);
                });
                // On failure the transaction is rolled back and the rule name is logged with the
                // exception.
                uow.Failed += async (sender, e) =>
                {
                    await uow.RollbackAsync().ConfigureAwait(false);
                    Logger!.LogError(e.Exception,"ValidateUserRulesHandler Failed to save changes to database. Rule was {RuleName}",rule.Name);
                };
                List<ResultDataDto> resultData;
                if (!command.DryRun)
                {
                    //Make sure data is not cahsed
                    resultData = await ResultDataAppService.GetByVisitIdAsync(command.ResultData.VisitId).ConfigureAwait(false);
                }
                else
                {
                    // Sandbox records are converted to result data so that the same listener code
                    // handles both modes.
                    resultData = (await SandBoxAppService.GetByVisitIdAsync(command.ResultData.VisitId).ConfigureAwait(false)).SandBoxDtoListToResultDataList();
                }

                // The language manager is a single instance shared by all rules, so the query must
                // be set here, immediately before the walk.
                LanguageManager.SetQuery(rule.RuleExpression);
                var listener = scope.ServiceProvider.GetRequiredService<IGardenorQueryLanguageListener>();
                if (command.DryRun)
                {
                    // Dry-run mode has to be set on the listener before it receives data and
                    // before the walk.
                    listener.EnableDryRun();
                }

                // Data must be given to the listener before TreeWalk, which drives the listener's
                // callbacks.
                listener.SetRuleExecutionData(resultData.ToArray());
                LanguageManager.TreeWalk(listener);
                var walkresult = listener.GetRuleData();
                // Completion is reached only when the walk succeeds; an exception skips it,
                // leaving the finally block to dispose the uncompleted unit of work.
                await uow.CompleteAsync().ConfigureAwait(false);
                
                // Logs true only if every entry of rule data has ExecuteThen set; an empty list
                // also yields true.
                Logger.LogDebug("ValidateUserRulesHandler Result: {ExecuteThenResult} ValidateActions",walkresult.All((x => x.ExecuteThen)));
            }
            finally
            {
                uow?.Dispose();
            }
        }
        return ExecutionResult.Combine(result1.ToArray());
    }
}
