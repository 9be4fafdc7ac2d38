global using TestStatus = gardenor.lims.autovalidation.TestStatusEnum;

namespace gardenor.lims.autovalidation;

/// <summary>Status of a test result in the lab system.</summary>
public enum TestStatusEnum
{
    Requested = 1,
    Collected = 2,
    Received = 3,
    Resulted = 4,
    Verified = 5,
    Approved = 6,
    Rerun = 7,
    Cancelled = 8
}

/// <summary>Auto-validation state of a stored result.</summary>
public enum AVStatusEnum
{
    None = 0,
    InProgress = 1,
    Pass = 2
}

/// <summary>QC state the lab system reports for a result.</summary>
public enum QCStatus
{
    Acceptable = 1,
    NotAcceptable = 2
}

/// <summary>QC control state checked by the QC command.</summary>
public enum QCStatusEnum
{
    InControl = 1,
    OutOfControl = 2
}

/// <summary>Which group of results must be complete before auto-validation runs.</summary>
public enum CheckTypeEnum
{
    VISIT,
    SAMPLE,
    TEST
}
