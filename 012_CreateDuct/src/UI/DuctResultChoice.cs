namespace CreateDuct.UI;

/// <summary>
/// Lists three result choices, with Close as the zero default value.
/// </summary>
internal enum DuctResultChoice
{
    Close,
    Create,
    CreateNext
}
