/*
 * Finds every barcode or QR code in a BGRA picture with ZXing and turns each distinct text into a
 * CodeHit. Find builds the reader, tries a multi-code scan and then a single-code scan, drops
 * empty and repeated texts, and passes each one to Describe with underscores in the format name
 * replaced by spaces. Describe sorts the trimmed text by its prefix into Wi-Fi, link, email,
 * phone, UPI, contact, location or plain kinds. Wi-Fi bodies go through WifiFields, which splits
 * the escaped key:value pairs.
 */
using System.Text.RegularExpressions;
using Glean.Core;
using ZXing;
using ZXing.Common;

namespace Glean.Ocr;

/// <summary>Reads barcodes and QR codes. ZXing does this well offline.</summary>
public static class Codes
{
    public static List<CodeHit> Find(Picture p)
    {
        var hits = new List<CodeHit>();
        // Any exception from ZXing is logged and swallowed, and the caller then gets the hits
        // gathered so far, possibly none.
        try
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true, TryInverted = true,
                    PossibleFormats =
                    [
                        BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX, BarcodeFormat.AZTEC, BarcodeFormat.PDF_417,
                        BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
                        BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.CODE_93, BarcodeFormat.ITF,
                        BarcodeFormat.CODABAR
                    ]
                }
            };
            var src = new ZXing.RGBLuminanceSource(p.Bgra, p.Width, p.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            // DecodeMultiple can give null when nothing is found, so null becomes an empty array.
            // When that array is empty, a single Decode gets a second try.
            var results = reader.DecodeMultiple(src) ?? Array.Empty<Result>();
            if (results.Length == 0 && reader.Decode(src) is { } one) results = [one];

            foreach (var r in results)
            {
                // Each text is compared with earlier hits, so the same code seen twice yields only
                // one entry.
                if (string.IsNullOrEmpty(r.Text) || hits.Any(h => h.Text == r.Text)) continue;
                hits.Add(Describe(r.BarcodeFormat.ToString().Replace('_', ' '), r.Text));
            }
        }
        catch (Exception ex) { Log.Write("Code reader: " + ex.Message); }
        return hits;
    }

    /// <summary>Turns raw code text into something readable, with a usable action where one exists.</summary>
    public static CodeHit Describe(string format, string text)
    {
        var t = text.Trim();

        // Wi-Fi: WIFI:T:WPA;S:netname;P:secret;H:false;;
        if (t.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
        {
            var fields = WifiFields(t[5..]);
            fields.TryGetValue("S", out var ssid); fields.TryGetValue("P", out var pass); fields.TryGetValue("T", out var sec);
            // A missing T field, or T equal to nopass, counts as an open network. The password
            // then shows as (none) even when a P field exists.
            var open = string.IsNullOrEmpty(sec) || sec.Equals("nopass", StringComparison.OrdinalIgnoreCase);
            var body = $"Network: {ssid}\nPassword: {(open ? "(none)" : pass)}\nSecurity: {(open ? "Open" : sec)}";
            return new(format, "Wi-Fi", body, $"Wi-Fi network \"{ssid}\"", null);
        }
        if (Regex.IsMatch(t, @"^(https?://|www\.)\S+$", RegexOptions.IgnoreCase))
            return new(format, "Link", t, t, t.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + t : t);
        if (t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return new(format, "Email address", t[7..].Split('?')[0], t[7..].Split('?')[0], t);
        if (t.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            return new(format, "Phone number", t[4..], t[4..], t);
        if (t.StartsWith("upi://", StringComparison.OrdinalIgnoreCase))
            return new(format, "UPI payment code", t, "UPI payment code", null);
        if (t.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
            return new(format, "Contact card", t, "Contact card", null);
        if (t.StartsWith("geo:", StringComparison.OrdinalIgnoreCase))
            return new(format, "Location", t, t, t);

        // Anything unrecognised is Text when the format name starts with QR, as the names from
        // Find do for QR codes, and Barcode otherwise, titled by its first line.
        return new(format, format.StartsWith("QR") ? "Text" : "Barcode", t, Fmt.FirstLine(t), null);
    }

    // WIFI: fields are separated by ';' and each is key:value, but SSIDs and passwords can carry
    // ':' ';' or '\' themselves, escaped with '\'. Walk it character by character instead of
    // splitting on the separators.
    private static Dictionary<string, string> WifiFields(string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var token = new System.Text.StringBuilder();
        string? readingKey = null;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            // A backslash takes the next character literally, whatever it is. A lone trailing
            // backslash falls through and is kept as text.
            if (c == '\\' && i + 1 < body.Length) { token.Append(body[++i]); continue; }
            // Only the first unescaped colon in a field ends the key, and later colons stay in the
            // value.
            if (c == ':' && readingKey is null) { readingKey = token.ToString(); token.Clear(); continue; }
            if (c == ';')
            {
                // A segment with no colon is dropped, so the closing ';;' adds nothing. Example:
                // S:my\;net;P:x;; gives S = my;net and P = x.
                if (readingKey is not null) fields[readingKey] = token.ToString();
                readingKey = null; token.Clear();
                continue;
            }
            token.Append(c);
        }
        // Saves a last field that had no closing semicolon.
        if (readingKey is not null) fields[readingKey] = token.ToString();
        return fields;
    }
}
