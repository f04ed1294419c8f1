namespace RalveTor.App.Branding;

// The branding texts are not in this code base. Each member returns its own name so the ribbon
// layout builds; the tools they name are not part of this code base either, and their buttons
// are left off the ribbon by the builder's missing-assembly rule.

/// <summary>
/// Branding shared by the whole solution. Its texts are not in this code base.
/// </summary>
internal static class SolutionBranding
{
    // Prefix of the embedded ribbon icon resources.
    public const string ResourcePrefix = nameof(ResourcePrefix);
}

/// <summary>
/// Names of the Steel Builder tools. Their texts are not in this code base.
/// </summary>
internal static class SteelBuilderBranding
{
    public const string Panel = nameof(Panel);
    public const string PanelHelp = nameof(PanelHelp);
    public const string Generate = nameof(Generate);
    public const string GenerateCommand = nameof(GenerateCommand);
    public const string EditDimensions = nameof(EditDimensions);
    public const string EditDimensionsCommand = nameof(EditDimensionsCommand);
}

/// <summary>
/// Names of the Issue Register tools. Their texts are not in this code base.
/// </summary>
internal static class IssueRegisterBranding
{
    public const string Panel = nameof(Panel);
    public const string PanelHelp = nameof(PanelHelp);
    public const string CreateRegister = nameof(CreateRegister);
    public const string CreateCommand = nameof(CreateCommand);
    public const string PastePriorSheets = nameof(PastePriorSheets);
    public const string PasteCommand = nameof(PasteCommand);
    public const string PullFromExcel = nameof(PullFromExcel);
    public const string PullCommand = nameof(PullCommand);
}
