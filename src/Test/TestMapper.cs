/*
 * Extension methods that turn test add and edit events, and existing TestDto values, into the
 * create and update DTOs for tests. The event-based creators always set AVActive to false. The
 * update overload that takes an existing UpdateTestDto overwrites only the fields the event
 * carries and leaves the rest as they were.
 */
using System;

namespace gardenor.lims.autovalidation.Test
{
    public static class TestMapper
    {
        /// <summary>
        /// The event's TestId becomes GlabTestId. IsCalculated is converted with Convert.ToBoolean,
        /// which for a numeric value gives true for any non-zero number. A null source throws a
        /// NullReferenceException.
        /// </summary>
        public static CreateTestDto ToCreateTestDto(this gardenor.lims.autovalidation.av.EventArgs.AddTestEventArgs source)
        {
            return new CreateTestDto
            {
                GlabTestId = source.TestId,
                Name = source.Name,
                IsActive = source.IsActive,
                Description = source.Description,
                HisCode = source.HisCode,
                SampleTypeId = source.SampleTypeId,
                AVActive = false,
                IsCalculated = Convert.ToBoolean(source.IsCalculated)
            };
        }

        public static CreateTestDto ToCreateTestDto(this gardenor.lims.autovalidation.av.EventArgs.EditTestEventArgs source)
        {
            return new CreateTestDto
            {
                GlabTestId = source.TestId,
                Name = source.Name,
                IsActive = source.IsActive,
                Description = source.Description,
                HisCode = source.HisCode,
                SampleTypeId = source.SampleTypeId,
                AVActive = false,
                IsCalculated = Convert.ToBoolean(source.IsCalculated)
            };
        }

        /// <summary>
        /// Mutates the passed UpdateTestDto and returns that same instance. AVActive and the
        /// DeltaCheck settings are not touched, so values already loaded into updateTestDto survive
        /// the edit. A null updateTestDto throws.
        /// </summary>
        public static UpdateTestDto ToUpdateTestDto(this gardenor.lims.autovalidation.av.EventArgs.EditTestEventArgs source, UpdateTestDto updateTestDto)
        {
            updateTestDto.GlabTestId = source.TestId;
            updateTestDto.Name = source.Name;
            updateTestDto.IsActive = source.IsActive;
            updateTestDto.Description = source.Description;
            updateTestDto.HisCode = source.HisCode;
            updateTestDto.SampleTypeId = source.SampleTypeId;
            updateTestDto.IsCalculated = Convert.ToBoolean(source.IsCalculated);

            return updateTestDto;
        }
        /// <summary>
        /// Copies every listed field, including AVActive and the DeltaCheck settings, with
        /// IsCalculated taken as is. The result can then be passed to the EditTestEventArgs
        /// overload, which keeps those settings.
        /// </summary>
        public static UpdateTestDto ToUpdateTestDto(this TestDto source)
        {
            return new UpdateTestDto
            {
                GlabTestId = source.GlabTestId,
                Name = source.Name,
                SampleTypeId = source.SampleTypeId,
                Description = source.Description,
                IsCalculated = source.IsCalculated,
                IsActive = source.IsActive,
                AVActive = source.AVActive,
                DeltaCheckOverrideHistory = source.DeltaCheckOverrideHistory,
                DeltaCheckOverrideExistance = source.DeltaCheckOverrideExistance,
                DeltaCheckDayCount = source.DeltaCheckDayCount,
                DeltaCheckIsPercentage = source.DeltaCheckIsPercentage,
                DeltaCheckValue = source.DeltaCheckValue,
                HisCode = source.HisCode
            };
        }
    }
}
