/*
 * Rejects a new test whose GlabTestId already exists in the test repository, using a localized
 * message.
 */
using System;
using gardenor.lims.autovalidation.Localization;
using gardenor.lims.autovalidation.Test;
using FluentValidation;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Validators.Test;

public class CreateTestDtoValidator : AbstractValidator<CreateTestDto>
{
    private readonly IRepository<TestEntity, Guid> Repository;
    public CreateTestDtoValidator(
        IRepository<TestEntity, Guid> repository,
        IStringLocalizer<autovalidationResource> localizer)
    {
        Repository = repository;
        // Each GlabTestId may appear on only one test entity.
        RuleFor(x => x.GlabTestId).Must(NotExistsPritavikTestId).WithMessage(localizer["autovalidation:402"]);
    }

    private bool NotExistsPritavikTestId(int pritavikTestId)
    {
        // Waits on the async query through Result. When no entity has this id, AnyAsync yields
        // false and validation passes.
        return !Repository.AnyAsync(x => x.GlabTestId == pritavikTestId).Result;
    }
}
