using System.Runtime.InteropServices;
using HarfBuzzSharp;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Services.Pdf;

/// <summary>
/// Cuts a font down to the glyphs and characters a PDF draws, with HarfBuzz's subsetter, so only
/// they are embedded. Glyph ids are kept as they are, since the drawing refers to glyphs by id.
/// </summary>
internal static class FontSubsetter
{
    private const string HarfBuzz = "libHarfBuzzSharp";

    // hb_subset_flags_t: keep the glyph ids of the original font.
    private const uint RetainGlyphIds = 0x2;

    /// <summary>
    /// The subset font, or null when the font can't be subset, so the whole file is embedded.
    /// </summary>
    public static byte[]? TrySubset(FontFile file, string characters, IReadOnlyCollection<ushort> glyphs)
    {
        using var blob = Blob.FromStream(new MemoryStream(file.Data));
        using var face = new Face(blob, file.FaceIndex);

        var input = hb_subset_input_create_or_fail();
        if (input == IntPtr.Zero)
            return null;

        try
        {
            hb_subset_input_set_flags(input, RetainGlyphIds);

            var glyphSet = hb_subset_input_glyph_set(input);
            foreach (var glyph in glyphs)
                hb_set_add(glyphSet, glyph);

            var unicodeSet = hb_subset_input_unicode_set(input);
            foreach (var rune in characters.EnumerateRunes())
                hb_set_add(unicodeSet, (uint)rune.Value);

            var subset = hb_subset_or_fail(face.Handle, input);
            if (subset == IntPtr.Zero)
                return null;

            try
            {
                var subsetBlob = hb_face_reference_blob(subset);
                try
                {
                    var data = hb_blob_get_data(subsetBlob, out var length);
                    if (data == IntPtr.Zero || length == 0)
                        return null;

                    var bytes = new byte[length];
                    Marshal.Copy(data, bytes, 0, (int)length);
                    return bytes;
                }
                finally
                {
                    hb_blob_destroy(subsetBlob);
                }
            }
            finally
            {
                hb_face_destroy(subset);
            }
        }
        finally
        {
            hb_subset_input_destroy(input);
        }
    }

    [DllImport(HarfBuzz)] private static extern IntPtr hb_subset_input_create_or_fail();
    [DllImport(HarfBuzz)] private static extern void hb_subset_input_destroy(IntPtr input);
    [DllImport(HarfBuzz)] private static extern void hb_subset_input_set_flags(IntPtr input, uint flags);
    [DllImport(HarfBuzz)] private static extern IntPtr hb_subset_input_glyph_set(IntPtr input);
    [DllImport(HarfBuzz)] private static extern IntPtr hb_subset_input_unicode_set(IntPtr input);
    [DllImport(HarfBuzz)] private static extern void hb_set_add(IntPtr set, uint codepoint);
    [DllImport(HarfBuzz)] private static extern IntPtr hb_subset_or_fail(IntPtr face, IntPtr input);
    [DllImport(HarfBuzz)] private static extern IntPtr hb_face_reference_blob(IntPtr face);
    [DllImport(HarfBuzz)] private static extern IntPtr hb_blob_get_data(IntPtr blob, out uint length);
    [DllImport(HarfBuzz)] private static extern void hb_blob_destroy(IntPtr blob);
    [DllImport(HarfBuzz)] private static extern void hb_face_destroy(IntPtr face);
}
