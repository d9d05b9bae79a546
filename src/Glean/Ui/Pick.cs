using System.Windows;
using System.Windows.Controls;
using Glean.Core;
using Glean.Ocr;

namespace Glean.Ui;

/// <summary>A finished selection: where it was made, in what language, and whether the layout is multiple columns.</summary>
public sealed record Pick(PixelRect Area, string? Language, LayoutMode Layout);
