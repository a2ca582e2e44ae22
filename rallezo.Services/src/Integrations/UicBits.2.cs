/*
 * Unpacks fields from a 64-bit UIC with masks and shifts, and parses a UIC from decimal text.
 */
namespace rallezo.Services.Integrations
{
    public static class UicBits
    {
        private const ulong MaskInstrumentId = 0x7FFFFFFF;
        private const ulong FlagDoubling = 0x80000000;
        private const ulong FlagNoPhysical = 0x8000000000000000;

        /// <summary>
        /// Layout: bits 0–30 instrument id, bit 31 doubling, bits 32–36 number (0 to 31), bits
        /// 37–50 descriptor, bits 51–63 domain; e.g. 0x100000005 gives number 1 and instrument 5.
        /// </summary>
        public static uint GetInstrumentId(ulong uic) => (uint)(uic & MaskInstrumentId);
        public static int GetNumber(ulong uic) => (int)((uic >> 32) & 0x1F);
        public static uint GetDescriptorId(ulong uic) => (uint)((uic >> 37) & 0x3FFF);
        public static uint GetDomainId(ulong uic) => (uint)((uic >> 51) & 0x1FFF);
        public static bool IsDoubling(ulong uic) => (uic & FlagDoubling) != 0;
        public static bool IsNoPhysical(ulong uic) => (uic & FlagNoPhysical) != 0;

        // Optional: helper when UIC arrives as decimal text
        public static bool TryParseDecimal(string s, out ulong u)
        {
            u = 0;
            // The unsigned parse runs first; only if it fails is a signed value such as -1
            // reinterpreted bit for bit, giving 0xFFFFFFFFFFFFFFFF.
            if (ulong.TryParse(s, out var x)) { u = x; return true; }
            // Some libraries output signed decimal; accept and cast
            if (long.TryParse(s, out var xl)) { u = unchecked((ulong)xl); return true; }
            // Reached when neither parse succeeds, e.g. empty or non-numeric text; u stays 0.
            return false;
        }
    }
}
