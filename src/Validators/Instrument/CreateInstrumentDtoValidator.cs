/*
 * Rejects a create request when its name or GlabInstrumentId already belongs to a stored
 * instrument, with one repository query per rule. Both rules report the same localized message
 * key.
 */
using FluentValidation;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Localization;
using Microsoft.Extensions.Localization;
using System;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Validators.Instrument;
public class CreateInstrumentDtoValidator : AbstractValidator<CreateInstrumentDto>
{
    private readonly IRepository<InstrumentEntity, Guid> Repository;

    public CreateInstrumentDtoValidator(IRepository<InstrumentEntity, Guid> repository, IStringLocalizer<autovalidationResource> localizer)
    {
        Repository = repository;

        RuleFor(x => x.Name)
            .Must(NotExistsInstrumentName).WithMessage(localizer["autovalidation:401"]);

        RuleFor(x => x.GlabInstrumentId)
            .Must(NotExistsGlabInstrumentId).WithMessage(localizer["autovalidation:401"]);
    }

    /// <summary>
    /// Both sides are lower-cased and trimmed before comparing, so " Lab A " and "lab a" count as
    /// duplicates. Must takes a synchronous predicate, so the async query is blocked on with
    /// Result.
    /// </summary>
    private bool NotExistsInstrumentName(string instrumentName) =>
        !Repository.AnyAsync(x => x.Name.ToLower().Trim() == instrumentName.ToLower().Trim()).Result;

    private bool NotExistsGlabInstrumentId(int glabInstrumentId) =>
        !Repository.AnyAsync(x => x.GlabInstrumentId == glabInstrumentId).Result;
}
