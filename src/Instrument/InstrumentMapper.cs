namespace gardenor.lims.autovalidation.Instrument
{
    /// <summary>
    /// Hand-written extension mappers that turn lab-system instrument events and existing instrument
    /// records into create and update inputs for the instrument service.
    /// </summary>
    public static class InstrumentMapper
    {
        public static CreateInstrumentDto ToCreateInstrumentDto(this gardenor.lims.autovalidation.av.EventArgs.AddInstrumentEventArgs source)
        {
            // Serves the edit event too (it derives from the add event): auto-validation always
            // starts switched off for an instrument created from an event.
            return new CreateInstrumentDto
            {
                GlabInstrumentId = source.InstrumentId,
                Name = source.Name,
                IsActive = source.IsActive,
                Branch = source.Branch,
                AVActive = false
            };
        }

        /// <summary>
        /// Overwrites only the fields the lab system owns on the given instance and returns it;
        /// AVActive and the test links keep their current values.
        /// </summary>
        public static UpdateInstrumentDto ToUpdateInstrumentDto(this gardenor.lims.autovalidation.av.EventArgs.EditInstrumentEventArgs source, UpdateInstrumentDto updateInstrumentDto)
        {
            updateInstrumentDto.GlabInstrumentId = source.InstrumentId;
            updateInstrumentDto.Name = source.Name;
            updateInstrumentDto.IsActive = source.IsActive;
            updateInstrumentDto.Branch = source.Branch;

            return updateInstrumentDto;
        }

        /// <summary>
        /// Copies every editable field, so the update can go back without losing any; the links are
        /// left out and stay as stored.
        /// </summary>
        public static UpdateInstrumentDto ToUpdateInstrumentDto(this InstrumentDto source)
        {
            return new UpdateInstrumentDto
            {
                GlabInstrumentId = source.GlabInstrumentId,
                Name = source.Name,
                IsActive = source.IsActive,
                Branch = source.Branch,
                AVActive = source.AVActive
            };
        }
    }
}
