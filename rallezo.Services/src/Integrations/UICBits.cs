/*
 * Unpacks a 64-bit UIC into instrument id, part number, descriptor and domain fields, plus
 * doubling and no-physical flags. It also parses UICs written as decimal text, whether signed or
 * unsigned.
 */
namespace rallezo.Services.Integrations;

/// <summary>
///  Reads the fields packed into the UICs that the Zinfonia API gives us.
/// </summary>
public static class UicBits
{
    private const ulong MaskInstrumentId = 0x7FFFFFFF; // bits 0–30 (inclusive)
    private const ulong FlagDoubling = 0x80000000;     // bit 31 (doubling flag)
    private const ulong FlagNoPhysical = 0x8000000000000000; // bit 63 (no physical)

    // Readers
    public static uint GetInstrumentId(ulong uic) => (uint)(uic & MaskInstrumentId);
    /// <summary>
    /// Five bits, so the part number is always between 0 and 31.
    /// </summary>
    public static int GetNumber(ulong uic) => (int)((uic >> 32) & 0x1F);         // 32–36
    public static uint GetDescriptorId(ulong uic) => (uint)((uic >> 37) & 0x3FFF);// 37–50
    public static uint GetDomainId(ulong uic) => (uint)((uic >> 51) & 0x1FFF);     // 51–63
    public static bool IsDoubling(ulong uic) => (uic & FlagDoubling) != 0;
    public static bool IsNoPhysical(ulong uic) => (uic & FlagNoPhysical) != 0;

    // For when you make the UIC with .ToString(), because that buggers the top flag.
    public static bool TryParseDecimal(string s, out ulong u)
    {
        u = 0;
        if (ulong.TryParse(s, out var parsedU))
        {
            u = parsedU;
            return true;
        }

        // Fallback: it might show as a negative long if the top bit is set
        if (long.TryParse(s, out var parsedL))
        {
            // A signed string such as "-1" reinterprets to 0xFFFFFFFFFFFFFFFF, which brings bit 63
            // back.
            u = unchecked((ulong)parsedL);
            return true;
        }

        // Text that is neither form leaves u at zero.
        return false;
    }
}
