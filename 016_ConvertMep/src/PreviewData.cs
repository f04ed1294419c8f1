namespace ConvertMep;

/// <summary>One line of the preview: id, current kind and type, size change and note.</summary>
sealed record PreviewRow(string Id, string Current, string Size, string Note, bool Warning);

/// <summary>The preview rows, their summary and whether Convert may be pressed.</summary>
sealed record PreviewData(List<PreviewRow> Rows, string Summary, bool CanConvert);
