/*
 * Declares three layout choices, each a named enum value: paragraphs, lines or table.
 */
namespace Glean.Ocr;

public enum LayoutMode { Paragraphs, Lines, Table }
