using System;
using System.Linq;
using gardenor.lims.autovalidation.Localization;
using gardenor.lims.autovalidation.Test;
using FluentValidation;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Validators.Test;

public class UpdateTestDtoValidator : AbstractValidator<UpdateTestDto>
{
    private readonly IRepository<TestEntity, Guid> Repository;
    public UpdateTestDtoValidator(
        IRepository<TestEntity, Guid> repository,
        IStringLocalizer<autovalidationResource> localizer)
    {
        Repository = repository;
    }

    /// <summary>
    /// No rule in the constructor calls this check, so it has no effect yet.
    /// </summary>
    private bool NotExistsTestName(int pritavikTestId, string testName)
    {
        // Names match case-insensitively and ignoring surrounding spaces; the test's own
        // GlabTestId is excluded, so keeping its current name passes.
        return !Repository.GetQueryableAsync().Result.Any(x => x.Name.ToLower().Trim() == testName.ToLower().Trim() && x.GlabTestId != pritavikTestId);
    }
}
