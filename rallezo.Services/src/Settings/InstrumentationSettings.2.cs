/*
 * Pairs fixed Guid identifiers for default instrumentations with string constants named the same
 * way, and adds string constants for separators, brackets and doubling symbols. The Guids are
 * readonly static fields parsed once when the class is first accessed, so a malformed literal
 * throws there and blocks the whole class. The strings are compile-time constants whose values
 * repeat their own names.
 */
namespace rallezo.Services.Settings
{
    public static class InstrumentationSettings
    {
        /// <summary>
        /// Each of these seven ids has a string constant below with the same name minus the Id
        /// suffix, Orchestra through Harp, in the same order.
        /// </summary>
        public static readonly Guid DefaultOrchestraInstrumentationId = Guid.Parse("e9b8a7d4-4cfe-47da-93ab-80362f3a5f52");
        public static readonly Guid DefaultStringInstrumentationId = Guid.Parse("ca9546d8-b55b-4fc1-bd5e-23bcd563ce5a");
        public static readonly Guid DefaultWBPInstrumentationId = Guid.Parse("e2021e3a-7bb5-4e3e-9ae1-335c7c5e7d12");
        public static readonly Guid DefaultWoodwindInstrumentationId = Guid.Parse("12d3fb6b-d12c-4b2a-98dd-2a5f6971bd91");
        public static readonly Guid DefaultBrassInstrumentationId = Guid.Parse("9db2feaa-e1ba-486c-9895-2d5b98a029aa");
        public static readonly Guid DefaultPercussionInstrumentationId = Guid.Parse("b9d462f4-a5d7-4a17-9542-26abf56e5ed9");
        public static readonly Guid DefaultHarpInstrumentationId = Guid.Parse("ae541cca-a333-4d50-8cbe-b5d685cbe7ef");

        /// <summary>
        /// These five per-section ids have no matching string constant in this class.
        /// </summary>
        public static readonly Guid DefaultViolin1InstrumentationId = Guid.Parse("c18f6eeb-0d4f-4c43-bc67-423e0f8b7cdd");
        public static readonly Guid DefaultViolin2InstrumentationId = Guid.Parse("cb585e1a-9bcc-4d38-aa69-2c5fdf9e6920");
        public static readonly Guid DefaultViolaInstrumentationId = Guid.Parse("f8b2ab85-8338-4bf4-8b76-4e6be6a4749d");
        public static readonly Guid DefaultCelloInstrumentationId = Guid.Parse("4f7f31bc-84bd-45d2-8a5a-6e98f8ab4e88");
        public static readonly Guid DefaultBassInstrumentationId = Guid.Parse("61d6871f-0e96-4741-b2af-36bc0e4f8d28");

        /// <summary>
        /// Each string equals the class name, a dot and the member name, so renaming a member
        /// leaves its value unchanged; as const values they are copied into calling assemblies at
        /// compile time, so changing one needs those callers rebuilt.
        /// </summary>
        public const string DefaultOrchestraInstrumentation = "InstrumentationSettings.DefaultOrchestraInstrumentation";
        public const string DefaultStringInstrumentation = "InstrumentationSettings.DefaultStringInstrumentation";
        public const string DefaultWBPInstrumentation = "InstrumentationSettings.DefaultWBPInstrumentation";
        public const string DefaultWoodwindInstrumentation = "InstrumentationSettings.DefaultWoodwindInstrumentation";
        public const string DefaultBrassInstrumentation = "InstrumentationSettings.DefaultBrassInstrumentation";
        public const string DefaultPercussionInstrumentation = "InstrumentationSettings.DefaultPercussionInstrumentation";
        public const string DefaultHarpInstrumentation = "InstrumentationSettings.DefaultHarpInstrumentation";

        /// <summary>
        /// These six follow the same class-dot-member pattern, so their values are those names, not
        /// separator, bracket or doubling characters themselves.
        /// </summary>
        public const string PrimaryInstrumentationSeparators = "InstrumentationSettings.PrimaryInstrumentationSeparators";
        public const string SecondaryInstrumentationSeparators = "InstrumentationSettings.SecondaryInstrumentationSeparators";
        public const string TertiaryInstrumentationSeparators = "InstrumentationSettings.TertiaryInstrumentationSeparators";
        public const string LeftBrackets = "InstrumentationSettings.LeftBrackets";
        public const string RightBrackets = "InstrumentationSettings.RightBrackets";
        public const string DoublingSymbols = "InstrumentationSettings.DoublingSymbols";
    }
}
