namespace gardenor.lims.autovalidation.Utilities;

public static class StringHelper
{
    /// <summary>Adds text to a comment on a new line; a blank addition keeps the comment as it is.</summary>
    public static string? Append(string? text, string? addition)
    {
        if (string.IsNullOrWhiteSpace(addition))
        {
            return text;
        }
        return string.IsNullOrWhiteSpace(text) ? addition : text + Environment.NewLine + addition;
    }
}

/// <summary>
/// The comments auto-validation adds to a result. A result the lab has already verified or approved
/// only gets a suggestion; any other gets the action done by AV.
/// </summary>
public static class TestStatusEnumExtensions
{
    private static bool IsSignedOff(TestStatusEnum status) => status is TestStatusEnum.Verified or TestStatusEnum.Approved;

    public static string GetAutoValidateComment(TestStatusEnum status) =>
        IsSignedOff(status) ? "Validation suggestion by AV" : "Validated by AV";

    public static string GetAddCommentComment(TestStatusEnum status) =>
        IsSignedOff(status) ? "Comment suggestion by AV" : "Comment added by AV";

    public static string GetRerunComment(TestStatusEnum status) =>
        IsSignedOff(status) ? "Rerun suggestion by AV" : "Rerun requested by AV";
}
