/*
 * Tests the preprocessing steps directly on Gray images: Analyse for inversion and skew, Fit for
 * capping a scale, and Resample with the map it returns for carrying points back to the source.
 * Para turns para.pbm into a Gray, and White makes an all-255 page.
 */
using Glean.Ocr;

namespace Glean.Tests;

public class PreprocessTests
{
    static Gray Para(bool inverted = false) => Gray.From(Given.Pbm("para.pbm", inverted));

    static Gray White(int w, int h) => new([.. Enumerable.Repeat((byte)255, w * h)], w, h);

    [Fact]
    public void Inverts_white_text_on_dark_only()
    {
        Assert.True(Preprocess.Analyse(Para(inverted: true)).Invert);
        Assert.False(Preprocess.Analyse(Para()).Invert);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(0)]
    public void Measures_the_angle_that_straightens_the_text(double turn)
    {
        // Text turned by 3 degrees must measure about -3, within 0.3, so the angle is the
        // correction rather than the skew.
        var (turned, _) = Preprocess.Resample(Para(), 1, turn);

        Assert.InRange(Preprocess.Analyse(turned).AngleDeg, -turn - 0.3, -turn + 0.3);
    }

    [Fact]
    public void Fit_caps_the_scale_by_the_longest_side_and_the_pixel_budget()
    {
        // Scale 2 on 100×50 stays 2. Scale 5 on 500×100 drops to 2 because 1000 / 500 caps the
        // longest side. Scale 5 on 1000×1000 drops to 1 because that size alone fills the
        // 1,000,000-pixel budget.
        Assert.Equal(2, Preprocess.Fit(2, 100, 50, 1000, 1_000_000));
        Assert.Equal(2, Preprocess.Fit(5, 500, 100, 1000, 1_000_000_000));
        Assert.Equal(1, Preprocess.Fit(5, 1000, 1000, 10_000, 1_000_000));
    }

    [Fact]
    public void A_turned_and_scaled_spot_maps_back_to_where_it_was()
    {
        var g = White(200, 150);
        for (var y = 40; y < 43; y++)
            for (var x = 60; x < 63; x++) g.Px[y * g.W + x] = 0;

        // A 3×3 black spot at x 60–62, y 40–42 is scaled by 1.7 and turned 20 degrees. Its
        // darkness-weighted centre in the output must map back within a pixel of (61.5, 41.5).
        var (o, map) = Preprocess.Resample(g, 1.7, 20);

        // The centre of the ink, weighted by its darkness, in the same pixel-edge coordinates as the mapping.
        double sx = 0, sy = 0, sum = 0;
        for (var y = 0; y < o.H; y++)
            for (var x = 0; x < o.W; x++)
            {
                var ink = Math.Max(0, 255 - o.Px[y * o.W + x]);
                sx += ink * (x + 0.5); sy += ink * (y + 0.5); sum += ink;
            }
        var (bx, by) = map.ToSource(sx / sum, sy / sum);
        Assert.InRange(bx, 60.5, 62.5);
        Assert.InRange(by, 40.5, 42.5);
    }

    [Fact]
    public void Scaling_alone_keeps_the_aspect_and_maps_rows_back()
    {
        var g = White(21, 1000);
        for (var x = 0; x < g.W; x++) g.Px[942 * g.W + x] = 0;

        var (o, map) = Preprocess.Resample(g, 2.5, 0);

        // The output height must keep the source ratio: 1000 × output width / 21, rounded.
        Assert.Equal(Math.Round(1000.0 * o.W / 21), o.H);
        // The darkest sample down the middle column finds the black row at 942. Its centre must
        // map back within one pixel of 942.5.
        var row = Enumerable.Range(0, o.H).MinBy(y => o.Px[y * o.W + o.W / 2]);
        Assert.InRange(map.ToSource(0, row + 0.5).y, 941.5, 943.5);
    }
}
