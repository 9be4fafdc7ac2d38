/*
 * A validation step that runs each active rule group affecting the result's test against all
 * results of the same visit. Rule groups are fetched once, at most 1000, filtered by the test's
 * name. For each group it opens a new DI scope and a new transactional unit of work, loads the
 * visit's results, parses the group's expression into the shared language manager, walks it with a
 * listener taken from that scope, and completes the unit of work. Rule outcomes are only logged.
 * After the loop, the base handler's HandleAsync gives the outcome.
 */
using gardenor.lims.autovalidation.antlr;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.Rule.RuleInterpreter;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class UserRuleValidator : AbstractHandler
    {
        /// <summary>
        /// The constructor does not set these dependencies, so they must be assigned before
        /// HandleAsync runs.
        /// </summary>
        public ILogger<UserRuleValidator> Logger { get; set; }
        public IRuleAppService RuleAppService { get; set; }
        public ITestAppService TestAppService { get; set; }
        public GardenorQueryLanguageManager LanguageManager { get; set; }
        public IServiceScopeFactory ServiceScopeFactory { get; set; }

        public UserRuleValidator(IResultDataAppService resultDataAppService) : base(resultDataAppService)
        {
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            this.Logger.LogInformation(this.GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");
            if (request is null)
            {
                return false;
            }

            // The test found by TestId is used directly, and its Name is the only AffectedTests
            // filter for the rule query.
            var ruleGroups = (await
            this.RuleAppService.GetListAsync(new RuleGetListDto
            {
                MaxResultCount = 1000,
                IsActive = true,
                AffectedTests = [(await this.TestAppService.GetByGlabTestIdAsync(request.TestId).ConfigureAwait(false)).Name]
            }).ConfigureAwait(false)).Items.ToList();

            foreach (var ruleGroup in ruleGroups)
            {
                using var scope = this.ServiceScopeFactory.CreateScope();
                // requiresNew gives each rule group its own transaction, and ReadUncommitted lets
                // it read rows that other transactions have not yet committed.
                using var uow = scope.ServiceProvider.GetService<IUnitOfWorkManager>().Begin(requiresNew: true, isTransactional: true, System.Data.IsolationLevel.ReadUncommitted);

                uow.OnCompleted(async () =>
                {
                    await uow.SaveChangesAsync();
                });
                uow.Failed += async (sender, e) =>
                {
                    await uow.RollbackAsync();
                    this.Logger.LogError(e.Exception, this.GetType().Name + " Failed to save changes to database.");
                };

                // The visit's results are reloaded for every group, inside that group's unit of
                // work.
                var results = await this.ResultDataAppService.GetByVisitIdAsync(request.VisitId).ConfigureAwait(false);

                // LanguageManager is shared across iterations, so SetQuery must come before
                // TreeWalk each time to replace the previous group's expression.
                this.LanguageManager.SetQuery(ruleGroup.RuleExpression);
                var rtwListener = scope.ServiceProvider.GetRequiredService<IGardenorQueryLanguageListener>();
                rtwListener.SetRuleExecutionData(results.ToArray());
                this.LanguageManager.TreeWalk(rtwListener);
                RuleData[] walkresult = rtwListener.GetRuleData();

                await uow.CompleteAsync().ConfigureAwait(false);
                // Whether every rule's ExecuteThen is true is only written to the log; All over an
                // empty array gives true.
                this.Logger.LogInformation($"{nameof(HandleAsync)} Result: {walkresult.All(x => x.ExecuteThen)} ValidateActions");
            }

            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
