/*
 * Checks that a result's InstrumentId and TestId refer to a stored instrument and test, and that
 * the test is linked to that instrument. The DTO ids are compared with the Glab ids, not with
 * entity keys. Each rule runs its own blocking repository query and has its own message key.
 */
using FluentValidation;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Localization;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using System;
using System.Linq;
using System.Linq.Expressions;
using Volo.Abp.Domain.Repositories;
using Microsoft.Extensions.Localization;

namespace gardenor.lims.autovalidation.Validators.ResultData;
public class CreateUpdateResultDataDtoValidator : AbstractValidator<CreateUpdateResultDataDto>
{
    private readonly IRepository<ResultDataEntity, Guid> ResultRepository;
    private readonly IInstrumentRepository InstrumentRepository;
    private readonly IRepository<TestEntity, Guid> TestRepository;

    public CreateUpdateResultDataDtoValidator(
        IRepository<ResultDataEntity, Guid> resultRepository,
        IInstrumentRepository instrumentRepository,
        IRepository<TestEntity, Guid> testRepository,
        IStringLocalizer<autovalidationResource> localizer)
    {
        ResultRepository = resultRepository;
        InstrumentRepository = instrumentRepository;
        TestRepository = testRepository;

        // The rules are independent, so an unknown InstrumentId fails both this rule and the link
        // rule below.
        RuleFor(x => x.InstrumentId)
            .Must(ExistsInstrumentId).WithMessage(localizer["autovalidation:412"]);

        RuleFor(x => x.TestId)
            .Must(ExistsTesttId).WithMessage(localizer["autovalidation:413"]);

        // This overload of Must passes in the whole DTO, so the link check can read InstrumentId
        // alongside TestId.
        RuleFor(x => x.TestId)
            .Must((dto, TestId) => ExistsTesttIdInTestInstrument(dto.InstrumentId, TestId)).WithMessage(localizer["autovalidation:414"]);
    }

    private bool ExistsInstrumentId(int instrumentId)
    {
        return InstrumentRepository.AnyAsync(x => x.GlabInstrumentId == instrumentId).Result;
    }

    private bool ExistsTesttId(int testId)
    {
        return TestRepository.AnyAsync(x => x.GlabTestId == testId).Result;
    }

    private bool ExistsTesttIdInTestInstrument(int instrumentId, int testId)
    {
        // The check passes only if the instrument's TestInstrumentCollection lists the test. For
        // example, if instrument 7 lists tests 3 and 5, TestId 5 passes and TestId 4 fails.
        return InstrumentRepository.AnyAsync(x => x.GlabInstrumentId == instrumentId && x.TestInstrumentCollection.Select(x=>x.GlabTestId).Contains(testId)).Result;
    }

}
