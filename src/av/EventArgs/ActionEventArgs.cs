namespace gardenor.lims.autovalidation.av.EventArgs;

// What auto-validation decided for a result, sample or visit; handed to the action handlers, which
// tell them apart by type, and published.

public class AutoValidateEventArgs : TenantEventArgs
{
    public int ResultId { get; set; }
}

public class RerunEventArgs : TenantEventArgs
{
    public int ResultId { get; set; }
}

public class AddCommentEventArgs : TenantEventArgs
{
    public int ResultId { get; set; }
    public string Comment { get; set; } = "";
}

public class StopResultEventArgs : TenantEventArgs
{
    public int ResultId { get; set; }
    public string Comment { get; set; } = "";
}

public class StopSampleEventArgs : TenantEventArgs
{
    public int SampleId { get; set; }
    public string Comment { get; set; } = "";
}

public class StopVisitEventArgs : TenantEventArgs
{
    public long VisitId { get; set; }
    public string Comment { get; set; } = "";
}
