/*
 * Mapperly generates these mappings, copying same-named properties from result DTOs and result
 * event args into CreateUpdateResultDataDto. Each source has two forms: one returns a new DTO, and
 * one fills a DTO the caller passes in.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using AutoMapper;
using gardenor.lims.common;
using Riok.Mapperly.Abstractions;

namespace gardenor.lims.autovalidation;

[Mapper]
public static partial class ResultDataMapper
{
    // Conversiones simples (uno a uno con propiedades con el mismo nombre)
    public static partial CreateUpdateResultDataDto ResultDataToCreateUpdateResultDataDto(
       ResultDataDto? resultDataDto);

    /// <summary>
    /// This overload fills an existing target instead of creating one, so target properties with no
    /// matching source keep their values.
    /// </summary>
    public static partial void ResultDataToCreateUpdateResultDataDto(
        ResultDataDto resultDataDto,
        CreateUpdateResultDataDto createUpdateResultDataDto);

    /// <summary>
    /// Comment and AVStatusId are left untouched on the target, so values already set there survive
    /// the copy.
    /// </summary>
    [MapperIgnoreTarget(nameof(CreateUpdateResultDataDto.Comment))]
    [MapperIgnoreTarget(nameof(CreateUpdateResultDataDto.AVStatusId))]
    public static partial void ResultDataEventArgsToCreateUpdateResultDataDto(
        ResultDataEventArgs? resultDataEventArgs,
        CreateUpdateResultDataDto createUpdateResultDataDto);

    /// <summary>
    /// The ignore attributes on the void overload above do not apply to this method.
    /// </summary>
    public static partial CreateUpdateResultDataDto ResultDataEventArgsToCreateUpdateResultDataDto(
        ResultDataEventArgs? resultDataEventArgs);

}
