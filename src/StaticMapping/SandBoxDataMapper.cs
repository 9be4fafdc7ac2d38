/*
 * Converts sandbox records between the SandBoxEntity, SandBoxDto and ResultDataDto shapes by
 * copying each property explicitly. List overloads apply the single-item mappers element by
 * element. Every mapper returns null for a null input. The list versions return null for a null
 * list and keep null elements as null entries in the same positions. Mapping an entity to a DTO
 * also converts the nested PreviousResults collection through MapToPreviousResultDto and takes the
 * instrument name from the Instrument navigation property. Because each property is assigned by
 * hand, a property added to these types is not carried over until a line for it is added to every
 * method that should copy it.
 */
using Microsoft.Extensions.Logging;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.SandBox;
using Riok.Mapperly.Abstractions;
using System.Collections.Generic;
using System.Linq;
namespace gardenor.lims.autovalidation.StaticMapping
{
    [Mapper]
    public static partial class SandBoxDataMapper
    {
        /// <summary>
        /// Builds a new ResultDataDto from a SandBoxDto. The initializer copies the tenant, result,
        /// patient, sample, status and range fields, and the statements after it copy the audit
        /// fields and Id. SandBoxDtoListToResultDataList calls this once for each element of a
        /// list.
        /// </summary>
        public static ResultDataDto SandBoxDtoToResultDataDto(SandBoxDto resultDataDto)
        {
            // A null input gives null rather than an empty ResultDataDto, so callers that
            // dereference the result must check it first.
            if (resultDataDto == null) { return null; }

            var result = new ResultDataDto
            {

                Tenant = resultDataDto.Tenant,
                VisitId = resultDataDto.VisitId,
                SampleId = resultDataDto.SampleId,
                ResultId = resultDataDto.ResultId,
                TestId = resultDataDto.TestId,
                TestName = resultDataDto.TestName,
                InstrumentId = resultDataDto.InstrumentId,
                InstrumentName = resultDataDto.InstrumentName,
                SampleTypeId = resultDataDto.SampleTypeId,
                RangeFlagId = resultDataDto.RangeFlagId,
                Result = resultDataDto.Result,
                TextResult = resultDataDto.TextResult,
                InstrumentFlags = resultDataDto.InstrumentFlags,
                PatientId = resultDataDto.PatientId,
                PatientAge = resultDataDto.PatientAge,
                PatientGenderId = resultDataDto.PatientGenderId,
                PatientBloodTypeId = resultDataDto.PatientBloodTypeId,
                PatientLocationId = resultDataDto.PatientLocationId,
                PatientDateOfBirth = resultDataDto.PatientDateOfBirth,
                PreviousResults = resultDataDto.PreviousResults,
                SampleCollectionTime = resultDataDto.SampleCollectionTime,
                SampleReceivedTime = resultDataDto.SampleReceivedTime,
                QCStatusId = resultDataDto.QCStatusId,
                TestStatusId = resultDataDto.TestStatusId,
                Comment = resultDataDto.Comment,
                ResultDate = resultDataDto.ResultDate,
                AVStatusId = resultDataDto.AVStatusId
                 ,
                LowRange = resultDataDto.LowRange,
                HighRange = resultDataDto.HighRange,
                PanicLowRange = resultDataDto.PanicLowRange,
                PanicHighRange = resultDataDto.PanicHighRange

            };
            // Assigning Id and the creation and modification stamps makes the result carry the
            // same identity and audit history as the source SandBoxDto.
            result.LastModificationTime = resultDataDto.LastModificationTime;
            result.LastModifierId = resultDataDto.LastModifierId;
            result.CreationTime = resultDataDto.CreationTime;
            result.CreatorId = resultDataDto.CreatorId;
            result.Id = resultDataDto.Id;
            return result;
        }

        /// <summary>
        /// Works in the opposite direction to SandBoxDtoToResultDataDto and builds a SandBoxDto
        /// from a ResultDataDto. The list overload below applies it to each element.
        /// </summary>
        public static SandBoxDto ResultDataToSandBoxDto(ResultDataDto resultDataDto)
        {
            if (resultDataDto == null) { return null; }
            var result = new SandBoxDto();
            // The collection time is copied only when it is set. When the ResultDataDto holds
            // null, the SandBoxDto keeps the value a new SandBoxDto starts with instead of being
            // assigned from the source. For example, a result with no collection time maps to a
            // SandBoxDto whose SampleCollectionTime is still its initial value.
            if (resultDataDto.SampleCollectionTime.HasValue)
            {
                result.SampleCollectionTime = resultDataDto.SampleCollectionTime.Value;
            }
            // The received time follows the same rule and is copied only when present, otherwise
            // it keeps its initial value.
            if (resultDataDto.SampleReceivedTime.HasValue)
            {
                result.SampleReceivedTime = resultDataDto.SampleReceivedTime.Value;
            }
            result.Tenant = resultDataDto.Tenant;
            result.VisitId = resultDataDto.VisitId;
            result.SampleId = resultDataDto.SampleId;
            result.ResultId = resultDataDto.ResultId;
            result.TestId = resultDataDto.TestId;
            result.TestName = resultDataDto.TestName;
            result.InstrumentId = resultDataDto.InstrumentId;
            result.InstrumentName = resultDataDto.InstrumentName;
            result.SampleTypeId = resultDataDto.SampleTypeId;
            result.RangeFlagId = resultDataDto.RangeFlagId;
            result.Result = resultDataDto.Result;
            result.TextResult = resultDataDto.TextResult;
            result.InstrumentFlags = resultDataDto.InstrumentFlags;
            result.PatientId = resultDataDto.PatientId;
            result.PatientAge = resultDataDto.PatientAge;
            result.PatientGenderId = resultDataDto.PatientGenderId;
            result.PatientBloodTypeId = resultDataDto.PatientBloodTypeId;
            result.PatientLocationId = resultDataDto.PatientLocationId;
            result.PatientDateOfBirth = resultDataDto.PatientDateOfBirth;
            result.PreviousResults = resultDataDto.PreviousResults;
            result.QCStatusId = resultDataDto.QCStatusId;
            result.TestStatusId = resultDataDto.TestStatusId;
            result.Comment = resultDataDto.Comment;
            result.ResultDate = resultDataDto.ResultDate;
            result.AVStatusId = resultDataDto.AVStatusId
                ;
            result.LowRange = resultDataDto.LowRange;
            result.HighRange = resultDataDto.HighRange;
            result.PanicLowRange = resultDataDto.PanicLowRange;
            result.PanicHighRange = resultDataDto.PanicHighRange;

            // Copying Id and the audit stamps keeps the SandBoxDto's identity and history equal to
            // the source's.
            result.LastModificationTime = resultDataDto.LastModificationTime;
            result.LastModifierId = resultDataDto.LastModifierId;
            result.CreationTime = resultDataDto.CreationTime;
            result.CreatorId = resultDataDto.CreatorId;
            result.Id = resultDataDto.Id;
            return result;
        }
        /// <summary>
        /// Maps the list by calling the single-item overload for each element, so the output has
        /// the same count and order. A null element becomes a null entry, and a null list returns
        /// null rather than an empty list.
        /// </summary>
        public static List<SandBoxDto> ResultDataToSandBoxDto(List<ResultDataDto> resultDataDto)
        {
            if (resultDataDto != null)
            {
                return resultDataDto.Select(x => ResultDataToSandBoxDto(x)).ToList();
            }
            return null;
        }

        /// <summary>
        /// Copies exactly the same fields, in the same way, as SandBoxDtoToResultDataDto, producing
        /// a new ResultDataDto from a SandBoxDto.
        /// </summary>
        public static ResultDataDto SandBoxDtoToResultData(SandBoxDto resultDataDto)
        {
            if (resultDataDto == null) { return null; }

            var result = new ResultDataDto
            {

                Tenant = resultDataDto.Tenant,
                VisitId = resultDataDto.VisitId,
                SampleId = resultDataDto.SampleId,
                ResultId = resultDataDto.ResultId,
                TestId = resultDataDto.TestId,
                TestName = resultDataDto.TestName,
                InstrumentId = resultDataDto.InstrumentId,
                InstrumentName = resultDataDto.InstrumentName,
                SampleTypeId = resultDataDto.SampleTypeId,
                RangeFlagId = resultDataDto.RangeFlagId,
                Result = resultDataDto.Result,
                TextResult = resultDataDto.TextResult,
                InstrumentFlags = resultDataDto.InstrumentFlags,
                PatientId = resultDataDto.PatientId,
                PatientAge = resultDataDto.PatientAge,
                PatientGenderId = resultDataDto.PatientGenderId,
                PatientBloodTypeId = resultDataDto.PatientBloodTypeId,
                PatientLocationId = resultDataDto.PatientLocationId,
                PatientDateOfBirth = resultDataDto.PatientDateOfBirth,
                PreviousResults = resultDataDto.PreviousResults,
                SampleCollectionTime = resultDataDto.SampleCollectionTime,
                SampleReceivedTime = resultDataDto.SampleReceivedTime,
                QCStatusId = resultDataDto.QCStatusId,
                TestStatusId = resultDataDto.TestStatusId,
                Comment = resultDataDto.Comment,
                ResultDate = resultDataDto.ResultDate,
                AVStatusId = resultDataDto.AVStatusId
                 ,
                LowRange = resultDataDto.LowRange,
                HighRange = resultDataDto.HighRange,
                PanicLowRange = resultDataDto.PanicLowRange,
                PanicHighRange = resultDataDto.PanicHighRange

            };
            result.LastModificationTime = resultDataDto.LastModificationTime;
            result.LastModifierId = resultDataDto.LastModifierId;

            result.CreationTime = resultDataDto.CreationTime;
            result.CreatorId = resultDataDto.CreatorId;
            result.Id = resultDataDto.Id;
            return result;
        }


        public static CreateUpdateSandBoxDto SandBoxEntityToCreateUpdateSandBoxDto(this SandBoxEntity sandBoxEntity)
        {
            if (sandBoxEntity == null) { return null; }
            var result = new CreateUpdateSandBoxDto();
            return result;
        }
        /// <summary>
        /// Extension method that builds a SandBoxDto from a SandBoxEntity.
        /// SandBoxEntityListToSandBoxDtoList calls it for each entity in a list.
        /// </summary>
        public static SandBoxDto SandBoxEntityToSandBoxDto(this SandBoxEntity sandBoxEntity)
        {
            if (sandBoxEntity == null) { return null; }

            var result = new SandBoxDto();

            // PreviousResults is converted only when the entity has a collection. A null
            // collection leaves the DTO's PreviousResults at whatever a new SandBoxDto holds. Each
            // PreviousResult becomes a PreviousResultDto in the same order, and null items stay
            // null.
            if (sandBoxEntity.PreviousResults != null)
            {
                result.PreviousResults = sandBoxEntity.PreviousResults
                                                      .Select(x => MapToPreviousResultDto(x))
                                                      .ToList();
            }
            result.VisitId = sandBoxEntity.VisitId;
            result.SampleId = sandBoxEntity.SampleId;
            result.ResultId = sandBoxEntity.ResultId;
            result.TestId = sandBoxEntity.TestId;
            result.TestName = sandBoxEntity.TestName;
            result.InstrumentId = sandBoxEntity.InstrumentId;
            // The name comes from the Instrument navigation property rather than a field on the
            // entity. If Instrument is null, the null-conditional operator gives a null
            // InstrumentName instead of throwing, while InstrumentId is still copied.
            result.InstrumentName = sandBoxEntity.Instrument?.Name;
            result.SampleTypeId = sandBoxEntity.SampleTypeId;
            result.RangeFlagId = sandBoxEntity.RangeFlagId;
            result.Result = sandBoxEntity.Result;
            result.TextResult = sandBoxEntity.TextResult;
            result.InstrumentFlags = sandBoxEntity.InstrumentFlags;
            result.PatientId = sandBoxEntity.PatientId;
            result.PatientAge = sandBoxEntity.PatientAge;
            result.PatientGenderId = sandBoxEntity.PatientGenderId;
            result.PatientBloodTypeId = sandBoxEntity.PatientBloodTypeId;
            result.PatientLocationId = sandBoxEntity.PatientLocationId;
            result.PatientDateOfBirth = sandBoxEntity.PatientDateOfBirth;
            result.SampleCollectionTime = sandBoxEntity.SampleCollectionTime;
            result.SampleReceivedTime = sandBoxEntity.SampleReceivedTime;
            result.QCStatusId = sandBoxEntity.QCStatusId;
            result.TestStatusId = sandBoxEntity.TestStatusId;
            result.Comment = sandBoxEntity.Comment;
            result.ResultDate = sandBoxEntity.ResultDate;
            result.AVStatusId = sandBoxEntity.AVStatusId;
            result.LowRange = sandBoxEntity.LowRange;
            result.HighRange = sandBoxEntity.HighRange;
            result.PanicLowRange = sandBoxEntity.PanicLowRange;
            result.PanicHighRange = sandBoxEntity.PanicHighRange;
            // The audit stamps and Id are carried over so the DTO identifies the same entity it
            // was built from.
            result.LastModificationTime = sandBoxEntity.LastModificationTime;
            result.LastModifierId = sandBoxEntity.LastModifierId;
            result.CreationTime = sandBoxEntity.CreationTime;
            result.CreatorId = sandBoxEntity.CreatorId;
            result.Id = sandBoxEntity.Id;
            return result;
        }

        /// <summary>
        /// A null list gives null. Otherwise each entity is mapped in order through
        /// SandBoxEntityToSandBoxDto, and a null entity yields a null entry.
        /// </summary>
        public static List<SandBoxDto> SandBoxEntityListToSandBoxDtoList(this List<SandBoxEntity> sandBoxEntity)
        {
            if (sandBoxEntity != null)
            {
                return sandBoxEntity.Select(x => SandBoxEntityToSandBoxDto(x)).ToList();
            }
            return null;
        }

        /// <summary>
        /// Extension method that converts a list of SandBoxDto to ResultDataDto with one
        /// SandBoxDtoToResultDataDto call per element, keeping order and count. A null input
        /// returns null.
        /// </summary>
        public static List<ResultDataDto> SandBoxDtoListToResultDataList(this List<SandBoxDto> resultDataDto)
        {
            if (resultDataDto != null)
            {
                return resultDataDto.Select(x => SandBoxDtoToResultDataDto(x)).ToList();
            }
            return null;
        }


        public static SandBoxEntity SandBoxDtoToSandBoxEntity(CreateUpdateSandBoxDto resultDataDto)
        {
            if (resultDataDto == null) { return null; }
            var result = new SandBoxEntity();
            return result;
        }


        // Map method
        private static PreviousResultDto MapToPreviousResultDto(PreviousResult source)
        {
            // A null item yields null, so the list built in SandBoxEntityToSandBoxDto keeps its
            // length and the positions of its items.
            if (source == null) { return null; }
            // Only these five fields are carried into the PreviousResultDto; nothing else from
            // PreviousResult reaches the mapped entry.
            return new PreviousResultDto
            {
                ResultId = source.ResultId,
                TestStatusId = source.TestStatusId,
                Result = source.Result,
                TextResult = source.TextResult,
                ResultDate = source.ResultDate
            };
        }


    }
}
