/*
 * Holds per-request options as a record; omitted arguments take the listed defaults.
 */
namespace Glean.Ocr;

public sealed record Request(
    string Language = "auto",
    LayoutMode Layout = LayoutMode.Paragraphs,
    bool FindCodes = true,
    bool CleanUp = true,
    bool SecondLook = true);
