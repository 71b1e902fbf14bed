/*
 * Holds one immutable display row, with its text, position, optional value and style flags, plus
 * two computed properties derived from those flags and values.
 */
using System;

namespace SelsaRa.App.ViewModels;

public sealed class RemoteScreenRow
{
    public required string Text { get; init; }
    public required int Index { get; init; }
    public bool IsSelected { get; init; }
    public bool IsLatest { get; init; }
    public string ValueText { get; init; }
    public bool IsDimmed { get; init; }
    public bool IsValueSelected { get; init; }
    /// <summary>
    /// Null and empty ValueText both give false.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(ValueText);
    public bool IsItalic { get; init; }
    /// <summary>
    /// Turns the IsItalic flag into an Avalonia font style.
    /// </summary>
    public Avalonia.Media.FontStyle TextStyle =>
        IsItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
}
