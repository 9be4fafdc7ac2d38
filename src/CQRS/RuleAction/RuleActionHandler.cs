/*
 * Runs a named rule action against its name-value parameters. Only "linearity_check" is
 * recognised, and any other name fails with code 1.
 */
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS.RuleAction;

public sealed class RuleActionHandler : ICommandHandler<RuleActionCommand, ExecutionResult>
{
    public ValueTask<ExecutionResult> Handle(RuleActionCommand command, CancellationToken cancellationToken)
    {
        // Parameter names must be unique, because ToDictionary throws on a repeated key.
        var parameters = command.RuleAction.Parameters.ToDictionary(x => x.Name, x => x.Value);
        return ValueTask.FromResult(command.RuleAction.Name switch
        {
            "linearity_check" => LinearityCheck(parameters),
            _ => ExecutionResult.Failure(new Error("1", $"Unknown rule action '{command.RuleAction.Name}'"))
        });
    }

    /// <summary>
    /// The bounds rule of LinearityValidator: with both bounds set, the result must be a number
    /// strictly between them; a missing bound skips the check.
    /// </summary>
    private static ExecutionResult LinearityCheck(Dictionary<string, string?> parameters)
    {
        // A missing or unparsable bound passes the check. With LinearityMin "1" and no
        // LinearityMax the result is Success whatever the value is. Parsing uses the current
        // culture.
        if (!float.TryParse(parameters.GetValueOrDefault("LinearityMin"), out var min) ||
            !float.TryParse(parameters.GetValueOrDefault("LinearityMax"), out var max))
        {
            return ExecutionResult.Success();
        }
        // The bounds are exclusive and an unparsable value fails. With min 1 and max 10, a value
        // of 10 fails with code 2 and 9.5 passes.
        if (!float.TryParse(parameters.GetValueOrDefault("ResultValue"), out var value) || value <= min || value >= max)
        {
            return ExecutionResult.Failure(new Error("2", $"Result is outside the linearity range {min} - {max}"));
        }
        return ExecutionResult.Success();
    }
}
