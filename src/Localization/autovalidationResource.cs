namespace gardenor.lims.autovalidation.Localization;

/// <summary>
/// Localization resource of the module; a key with no text is shown as the key itself.
/// </summary>
public class autovalidationResource
{
}
