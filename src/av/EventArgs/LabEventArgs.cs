using gardenor.lims.autovalidation.ResultData;

namespace gardenor.lims.autovalidation.av.EventArgs;

/// <summary>Messages of the lab system; each names the tenant it belongs to.</summary>
public abstract class TenantEventArgs
{
    public string Tenant { get; set; } = "";
}

public class AddTestEventArgs : TenantEventArgs
{
    public int TestId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Description { get; set; }
    public string? HisCode { get; set; }
    public int SampleTypeId { get; set; }
    public bool? IsCalculated { get; set; }
}

public class EditTestEventArgs : AddTestEventArgs
{
}

public class DeleteTestEventArgs : TenantEventArgs
{
    public int TestId { get; set; }
}

public class AddInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
}

public class EditInstrumentEventArgs : AddInstrumentEventArgs
{
}

public class DeleteInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
}

public class DeleteTestInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
    public int TestId { get; set; }
}

public class AddTestInstrumentEventArgs : DeleteTestInstrumentEventArgs
{
    public bool IsActive { get; set; }
}

public class EditTestInstrumentEventArgs : AddTestInstrumentEventArgs
{
}

/// <summary>A result sent by the lab system, matched to a stored result by ResultId.</summary>
public class ResultDataEventArgs : CreateUpdateResultDataDto
{
    public Guid EventId { get; set; }
}
