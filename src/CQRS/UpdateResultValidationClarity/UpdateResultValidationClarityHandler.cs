/*
 * Writes the clarity text of a command onto the stored result found by its lab-system ResultId.
 */
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.common;
using Mediator;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.CQRS;

public sealed class UpdateResultValidationClarityHandler : ICommandHandler<UpdateResultValidationClarityCommand, ExecutionResult>
{
    private readonly IRepository<ResultDataEntity, Guid> ResultDataRepository;

    public UpdateResultValidationClarityHandler(IRepository<ResultDataEntity, Guid> resultDataRepository)
    {
        ResultDataRepository = resultDataRepository;
    }

    /// <summary>Fails with code 1 when no result with the id is stored.</summary>
    public async ValueTask<ExecutionResult> Handle(UpdateResultValidationClarityCommand command, CancellationToken cancellationToken)
    {
        // The lookup uses ResultId, not the Guid key. If several rows share it, only the first one
        // found is changed.
        var entity = await ResultDataRepository.FirstOrDefaultAsync(x => x.ResultId == command.ResultId, cancellationToken).ConfigureAwait(false);
        if (entity == null)
        {
            return ExecutionResult.Failure(new Error("1", $"No result with ResultId {command.ResultId}"));
        }
        entity.ValidationClarity = command.ValidationClarity;
        // autoSave writes the change at once, so the text is stored by the time Success returns. A
        // null text clears the field.
        await ResultDataRepository.UpdateAsync(entity, autoSave: true, cancellationToken).ConfigureAwait(false);
        return ExecutionResult.Success();
    }
}
