/*
 * Validates one result by passing it through a chain of validators in a fixed order: settings,
 * test, instrument, QC settings, flags, linearity, delta check, then user rules. ValidateAsync
 * resolves each validator, links them with Initialize, starts the chain at the settings validator
 * and then disposes them all with Finish. Any exception is logged and not passed on, so the
 * returned task completes normally.
 */
using System.Diagnostics.CodeAnalysis;
using gardenor.lims.autovalidation.av.Validators;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.av;

public class AutoValidatorAppService : ApplicationService, IAutoValidatorAppService
{
    public void Initialize(SettingsValidator settingsValidator, TestValidator testValidator, InstrumentValidator instrumentValidator, QCSettingsValidator qcSettingsValidator, FlagValidator flagValidator, LinearityValidator linearityValidator, DeltacheckValidator deltacheckValidator, UserRuleValidator userRuleValidator)
    {
        // The links are set from the tail back, and each SetNext makes its argument the next
        // handler. The user rule validator is the last link and gets no next.
        deltacheckValidator.SetNext(userRuleValidator);
        linearityValidator.SetNext(deltacheckValidator);
        flagValidator.SetNext(linearityValidator);
        qcSettingsValidator.SetNext(flagValidator);
        instrumentValidator.SetNext(qcSettingsValidator);
        testValidator.SetNext(instrumentValidator);
        settingsValidator.SetNext(testValidator);
    }

    public void Finish(SettingsValidator settingsValidator, TestValidator testValidator, InstrumentValidator instrumentValidator, QCSettingsValidator qcSettingsValidator, FlagValidator flagValidator, LinearityValidator linearityValidator, DeltacheckValidator deltacheckValidator, UserRuleValidator userRuleValidator)
    {
        // Disposal order does not follow chain order. Every validator, the user rule one included,
        // is disposed once.
        deltacheckValidator.Dispose();
        linearityValidator.Dispose();
        flagValidator.Dispose();
        qcSettingsValidator.Dispose();
        instrumentValidator.Dispose();
        testValidator.Dispose();
        settingsValidator.Dispose();
        userRuleValidator.Dispose();
    }

    public async Task ValidateAsync(ResultDataDto? data)
    {
        // A null result is ignored without any logging.
        if (data is null)
        {
            return;
        }

        try
        {
            // Initialize Chain.
            SettingsValidator settingsValidator = LazyServiceProvider.LazyGetRequiredService<SettingsValidator>();

            // Each validator comes from the lazy provider. A missing registration throws here and
            // is caught below.
            TestValidator testValidator = LazyServiceProvider.LazyGetRequiredService<TestValidator>();
            InstrumentValidator instrumentValidator = LazyServiceProvider.LazyGetRequiredService<InstrumentValidator>();
            QCSettingsValidator qcSettingsValidator = LazyServiceProvider.LazyGetRequiredService<QCSettingsValidator>();
            FlagValidator flagValidator = LazyServiceProvider.LazyGetRequiredService<FlagValidator>();
            LinearityValidator linearityValidator = LazyServiceProvider.LazyGetRequiredService<LinearityValidator>();
            DeltacheckValidator deltacheckValidator = LazyServiceProvider.LazyGetRequiredService<DeltacheckValidator>();
            UserRuleValidator userRuleValidator = LazyServiceProvider.LazyGetRequiredService<UserRuleValidator>();

            Initialize(
                    settingsValidator,
                    testValidator,
                    instrumentValidator,
                    qcSettingsValidator,
                    flagValidator,
                    linearityValidator,
                    deltacheckValidator,
                    userRuleValidator);

            // Run Chain
            await settingsValidator.HandleAsync(data).ConfigureAwait(false);

            // This runs only when the chain finishes without throwing. After an exception the
            // validators are not disposed here.
            Finish(
                settingsValidator,
                testValidator,
                instrumentValidator,
                qcSettingsValidator,
                flagValidator,
                linearityValidator,
                deltacheckValidator,
                userRuleValidator);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }
}
