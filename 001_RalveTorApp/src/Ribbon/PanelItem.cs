namespace RalveTor.App.Ribbon;

/// <summary>
/// One item on a ribbon panel: either a command button or a pulldown holding
/// several command buttons.
/// </summary>
internal abstract class PanelItem
{
    /// <summary>
    /// Name is the item's identifier on the panel. Text is the visible label.
    /// </summary>
    protected PanelItem(string name, string text)
    {
        Name = name;
        Text = text;
    }

    public string Name { get; }
    public string Text { get; }
    public string? ToolTip { get; set; }
    public string? LongDescription { get; set; }
    /// <summary>
    /// Icon is a base name. The builder appends ".32.png" and ".16.png" to it to find embedded
    /// resources.
    /// </summary>
    public string? Icon { get; set; }
}
