/*
 * Checks code reading in two ways. Finds_a_code_in_a_picture uses ZXing's pixel writer to draw a
 * real QR code or Code 128 image, wraps its pixels in a Picture, and expects Codes.Find to return
 * exactly one hit with the matching format name, kind and text. Describes_what_a_code_holds skips
 * images and gives Codes.Describe a format name and raw payload directly. It pins how each payload
 * is classified, what display text it yields and which link, if any, it offers.
 */
using Glean.Core;
using Glean.Ocr;
using ZXing;
using ZXing.Common;

namespace Glean.Tests;

public class CodesTests
{
    [Theory]
    [InlineData(BarcodeFormat.QR_CODE, 200, 200, "https://example.org/glean", "QR CODE", "Link")]
    [InlineData(BarcodeFormat.CODE_128, 300, 80, "GLEAN-2026", "CODE 128", "Barcode")]
    public void Finds_a_code_in_a_picture(BarcodeFormat format, int w, int h, string text, string name, string kind)
    {
        // Margin is the white quiet zone the reader needs around the code.
        var px = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = w, Height = h, Margin = 20 } }.Write(text);

        // Assert.Single fails on zero hits and also on several, so reporting the same code twice
        // fails the test.
        var hit = Assert.Single(Codes.Find(new Picture(px.Pixels, px.Width, px.Height)));

        // Format is compared as a spaced display name such as "QR CODE", not as the ZXing enum
        // value passed in.
        Assert.Equal((name, kind, text), (hit.Format, hit.Kind, hit.Text));
    }

    /// <summary>
    /// In the Wi-Fi rows, a backslash lets ';' and ':' appear inside a value, and '\\' stands for
    /// one backslash. An empty P with T:nopass shows as (none) and Open. A bare www host gains an
    /// https scheme. Kinds with no link expect null.
    /// </summary>
    [Theory]
    [InlineData("QR CODE", @"WIFI:T:WPA;S:my\;net;P:pa\:ss\\;;", "Wi-Fi", "Network: my;net\nPassword: pa:ss\\\nSecurity: WPA", null)]
    [InlineData("QR CODE", "WIFI:T:nopass;S:cafe;P:;;", "Wi-Fi", "Network: cafe\nPassword: (none)\nSecurity: Open", null)]
    [InlineData("QR CODE", "https://example.org/a", "Link", "https://example.org/a", "https://example.org/a")]
    [InlineData("QR CODE", "www.example.org", "Link", "www.example.org", "https://www.example.org")]
    [InlineData("QR CODE", "mailto:ann@example.org?subject=Hi", "Email address", "ann@example.org", "mailto:ann@example.org?subject=Hi")]
    [InlineData("QR CODE", "tel:+4930123456", "Phone number", "+4930123456", "tel:+4930123456")]
    [InlineData("QR CODE", "geo:52.52,13.40", "Location", "geo:52.52,13.40", "geo:52.52,13.40")]
    [InlineData("QR CODE", "BEGIN:VCARD\nFN:Ann Lee\nEND:VCARD", "Contact card", "BEGIN:VCARD\nFN:Ann Lee\nEND:VCARD", null)]
    [InlineData("QR CODE", "upi://pay?pa=ann@bank&am=10", "UPI payment code", "upi://pay?pa=ann@bank&am=10", null)]
    [InlineData("QR CODE", " hello there ", "Text", "hello there", null)]
    [InlineData("EAN 13", "4006381333931", "Barcode", "4006381333931", null)]
    public void Describes_what_a_code_holds(string format, string raw, string kind, string text, string? link)
    {
        var hit = Codes.Describe(format, raw);

        Assert.Equal((kind, text, link), (hit.Kind, hit.Text, hit.Link));
    }
}
