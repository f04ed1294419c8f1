/*
 * Pairs a measured type with display text; ToString returns that text, so list controls show it.
 */
using System.Windows;
using System.Windows.Controls;
using FitMember.Core;

namespace FitMember.UI;

internal sealed class TypeRow
{
    public TypeRow(TypeSize type, string text)
    {
        Type = type;
        this.text = text;
    }

    public TypeSize Type { get; }
    private readonly string text;
    public override string ToString() => text;
}
