namespace Glean.Ocr;

/// <summary>A recognition language.</summary>
/// <param name="Id">The language code used to identify it.</param>
/// <param name="Name">The name to show.</param>
/// <param name="Engine">Which recogniser handles this language.</param>
public sealed record Lang(string Id, string Name, string Engine);
