namespace Glean.Core;

/// <summary>One word as it was seen, where it was, and how sure we are.</summary>
public sealed class SavedWord
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public int Size { get; set; }
    public int Line { get; set; }
    public bool IsLowConfidence { get; set; }
}

/// <summary>One grab in the history, with its words and codes.</summary>
public sealed class Entry
{
    public long Id { get; set; }
    public long Timestamp { get; set; }
    public string Text { get; set; } = "";        // what the region said
    public string App { get; set; } = "";         // the program it was in, by what it calls itself
    public string Exe { get; set; } = "";         // its program file
    public string Mode { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Language { get; set; } = "";
    public int Layout { get; set; }
    public List<SavedWord> Words { get; set; } = [];
    public List<Glean.Ocr.CodeHit> Codes { get; set; } = [];
}
