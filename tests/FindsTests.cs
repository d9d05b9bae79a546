/*
 * Pins the plain-text extractors in Finds: each returns the matching email, phone number or link
 * in a sentence, or null when nothing fits.
 */
using Glean.Ocr;

namespace Glean.Tests;

public class FindsTests
{
    [Theory]
    [InlineData("Mail ann.lee+work@example.co.uk today", "ann.lee+work@example.co.uk")]
    [InlineData("no address here", null)]
    public void Finds_an_email(string text, string? email) => Assert.Equal(email, Finds.Email(text));

    /// <summary>
    /// Spaces are dropped and a leading + is kept. The 15 digits of the +44 row pass. The
    /// dash-broken 123-456-7 and the 16-digit card number both give null.
    /// </summary>
    [Theory]
    [InlineData("Call 2345 6789 now", "23456789")]
    [InlineData("Call +44 20 7946 0958 123 now", "+442079460958123")]
    [InlineData("Order 123-456-7", null)]
    [InlineData("Card 1234 5678 9012 3456", null)]
    public void Keeps_phone_numbers_of_8_to_15_digits(string text, string? phone) => Assert.Equal(phone, Finds.Phone(text));

    /// <summary>
    /// Trailing punctuation is trimmed and scheme-less hosts gain https. A domain that only appears
    /// after the @ of an email gives no link.
    /// </summary>
    [Theory]
    [InlineData("Visit https://example.org/a?b=1.", "https://example.org/a?b=1")]
    [InlineData("go to www.example.org, then", "https://www.example.org")]
    [InlineData("see httpbin.org/get", "https://httpbin.org/get")]
    [InlineData("write to support.de@example.com", null)]
    [InlineData("nothing to open here", null)]
    public void Finds_a_link_but_not_an_email_domain(string text, string? link) => Assert.Equal(link, Finds.Link(text));
}
