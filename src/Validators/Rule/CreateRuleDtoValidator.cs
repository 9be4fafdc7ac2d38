/*
 * FluentValidation validator that rejects a rule whose expression does not parse, using a
 * localized message. Each check opens its own DI scope and hands the expression to the
 * query-language manager with parsing exceptions turned on. A non-null parse tree counts as valid,
 * and any exception counts as invalid.
 */
using System;
using gardenor.lims.autovalidation.Localization;
using gardenor.lims.autovalidation.Rule;
using FluentValidation;
using gardenor.lims.autovalidation.antlr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.Validators.Rule;

public class CreateRuleDtoValidator : AbstractValidator<CreateUpdateRuleDto>
{
    /// <summary>
    /// The constructor does not set this. If it is null when validation runs, the resulting
    /// exception is caught and the expression is reported invalid.
    /// </summary>
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;


    public CreateRuleDtoValidator(
        IStringLocalizer<autovalidationResource> localizer)
    {
        RuleFor(x => x.RuleExpression).Must(input => ValidateParseTree(input)).WithMessage(localizer["autovalidation:503"]);
    }

    private bool ValidateParseTree(string input)
    {
        var isParseTreeValid = false;
        try
        {
            // The scope, and whatever it resolved, is disposed when the method returns, including
            // on exception.
            using var scope = LazyServiceProvider.LazyGetRequiredService<IServiceScopeFactory>().CreateScope();
            var queryLanguageManager = scope.ServiceProvider.GetRequiredService<GardenorQueryLanguageManager>();
            queryLanguageManager.SetQuery(input);
            // With this on, syntax errors surface as exceptions, which the catch below turns into
            // false.
            queryLanguageManager.EnableParsingExceptions(true);

            isParseTreeValid = queryLanguageManager.GetParseTree() is not null;

        }
        catch (Exception)
        {
            return isParseTreeValid;
        }

        return isParseTreeValid;
    }
}
