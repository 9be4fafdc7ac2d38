/*
 * Checks an update request against stored instruments, which are matched by GlabInstrumentId
 * rather than by key. The instrument must already exist, and its new name must not belong to any
 * other instrument. Both rules share one localized message key.
 */
using FluentValidation;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Localization;
using Microsoft.Extensions.Localization;
using System;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Validators.Instrument;
public class UpdateInstrumentDtoValidator : AbstractValidator<UpdateInstrumentDto>
{
    private readonly IRepository<InstrumentEntity, Guid> Repository;

    public UpdateInstrumentDtoValidator(IRepository<InstrumentEntity, Guid> repository, IStringLocalizer<autovalidationResource> localizer)
    {
        Repository = repository;

        // The rule targets an anonymous object, so no property name can be derived from it.
        // WithName supplies the property name that the error is reported under.
        RuleFor(x => new { x.GlabInstrumentId })
            .Must((parameters) => IsExistsInstrumentGlabInstrumentId(parameters.GlabInstrumentId))
            .WithMessage(localizer["autovalidation:401"])
            .WithName(nameof(CreateInstrumentDto.GlabInstrumentId));

        RuleFor(x => new { x.GlabInstrumentId, x.Name })
            .Must((paramters) => NotExistsInstrumentName(paramters.GlabInstrumentId, paramters.Name))
            .WithMessage(localizer["autovalidation:401"])
            .WithName(nameof(CreateInstrumentDto.Name));
    }

    private bool IsExistsInstrumentGlabInstrumentId(int glabInstrumentId) =>
        Repository.AnyAsync(x => glabInstrumentId == x.GlabInstrumentId).Result;
    /// <summary>
    /// The instrument being updated is excluded by its GlabInstrumentId, so it can keep its own
    /// name. With instrument 3 named "Alpha" and instrument 5 named "Beta", updating 3 to "alpha"
    /// passes, but updating it to " beta" fails.
    /// </summary>
    private bool NotExistsInstrumentName(int glabInstrumentId, string instrumentName) =>
        !Repository.AnyAsync(x => x.Name.ToLower().Trim() == instrumentName.ToLower().Trim() && x.GlabInstrumentId != glabInstrumentId).Result;
}
