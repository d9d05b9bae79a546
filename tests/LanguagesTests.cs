/*
 * Exercises the language packs in the tessdata folder that Given.DataFolder points at: listing
 * them, resolving a wanted language, removing a pack and refusing an unknown download. Each test
 * starts from a fresh folder. Fake drops a placeholder .traineddata file, which is enough for
 * listing and removal.
 */
using Glean.Core;
using Glean.Ocr;

namespace Glean.Tests;

public class LanguagesTests
{
    static void Fake(string code) => File.WriteAllText(Path.Combine(Paths.TessData, code + ".traineddata"), "fake");

    [Fact]
    public void Lists_installed_packs_sorted_without_osd()
    {
        Given.DataFolder();
        Fake("osd");
        Fake("deu");

        // osd is left out and codes come back sorted. Available adds the tess: prefix and marks
        // English as the second engine.
        Assert.Equal(["deu", "eng"], TesseractEngine.Installed());
        Assert.Equal([new Lang("tess:deu", "German", "Tesseract"), new Lang("tess:eng", "English (second engine)", "Tesseract")], Languages.Available());
    }

    [Fact]
    public void Resolves_to_the_language_itself_or_the_first_available()
    {
        Given.DataFolder();
        Fake("deu");

        Assert.Equal("tess:eng", Languages.Resolve("tess:eng"));
        // A missing language falls back to the first installed pack. With no pack installed, the
        // result is null.
        Assert.Equal("tess:deu", Languages.Resolve("tess:fra"));

        Given.DataFolder(english: false);
        Assert.Null(Languages.Resolve("tess:eng"));
    }

    [Fact]
    public void Removes_a_pack()
    {
        Given.DataFolder();
        Fake("deu");

        Languages.Remove("deu");

        Assert.False(File.Exists(Path.Combine(Paths.TessData, "deu.traineddata")));
    }

    [Fact]
    public async Task Refuses_to_download_an_unknown_language()
    {
        Given.DataFolder();
        // Downloads is read before and after to show that an unknown code is rejected without
        // starting a download.
        var before = Languages.Downloads;

        await Assert.ThrowsAsync<ArgumentException>(() => Languages.Download("xx"));

        Assert.Equal(before, Languages.Downloads);
    }
}
