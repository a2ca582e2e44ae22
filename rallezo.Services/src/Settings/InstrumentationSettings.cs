/*
 * Defines the names under which instrumentation settings are stored and the fixed GUIDs of the
 * seeded instrumentations. Each string key is a compile-time constant spelled as the class name, a
 * dot and the member name. Seven keys pair with a same-stemmed id; for example,
 * DefaultBrassInstrumentation pairs with DefaultBrassInstrumentationId. The five string-section
 * ids have no key.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Setting keys and seeded ID values for instrumentation configuration.
/// </summary>
public static class InstrumentationSettings
{
    // Setting keys
    public const string DefaultOrchestraInstrumentation = "InstrumentationSettings.DefaultOrchestraInstrumentation";
    public const string DefaultStringInstrumentation = "InstrumentationSettings.DefaultStringInstrumentation";
    public const string DefaultWBPInstrumentation = "InstrumentationSettings.DefaultWBPInstrumentation";
    public const string DefaultWoodwindInstrumentation = "InstrumentationSettings.DefaultWoodwindInstrumentation";
    public const string DefaultBrassInstrumentation = "InstrumentationSettings.DefaultBrassInstrumentation";
    public const string DefaultPercussionInstrumentation = "InstrumentationSettings.DefaultPercussionInstrumentation";
    public const string DefaultHarpInstrumentation = "InstrumentationSettings.DefaultHarpInstrumentation";
    /// <summary>
    /// Unlike the seven default-instrumentation keys above, these six keys have no matching GUID
    /// field in this class.
    /// </summary>
    public const string PrimaryInstrumentationSeparators = "InstrumentationSettings.PrimaryInstrumentationSeparators";
    public const string SecondaryInstrumentationSeparators = "InstrumentationSettings.SecondaryInstrumentationSeparators";
    public const string TertiaryInstrumentationSeparators = "InstrumentationSettings.TertiaryInstrumentationSeparators";
    public const string LeftBrackets = "InstrumentationSettings.LeftBrackets";
    public const string RightBrackets = "InstrumentationSettings.RightBrackets";
    public const string DoublingSymbols = "InstrumentationSettings.DoublingSymbols";
    /// <summary>
    /// Despite the Id suffix, both are string keys, not GUIDs. Because they are separate keys, the
    /// stored current ensemble can differ from the default one.
    /// </summary>
    public const string DefaultEnsembleId = "InstrumentationSettings.DefaultEnsembleId";
    public const string CurrentEnsembleId = "InstrumentationSettings.CurrentEnsembleId";

    // Seeded instrumentation IDs
    public static readonly Guid DefaultOrchestraInstrumentationId = new("e9b8a7d4-4cfe-47da-93ab-80362f3a5f52");
    public static readonly Guid DefaultStringInstrumentationId = new("ca9546d8-b55b-4fc1-bd5e-23bcd563ce5a");
    public static readonly Guid DefaultWBPInstrumentationId = new("e2021e3a-7bb5-4e3e-9ae1-335c7c5e7d12");
    public static readonly Guid DefaultWoodwindInstrumentationId = new("12d3fb6b-d12c-4b2a-98dd-2a5f6971bd91");
    public static readonly Guid DefaultBrassInstrumentationId = new("9db2feaa-e1ba-486c-9895-2d5b98a029aa");
    public static readonly Guid DefaultPercussionInstrumentationId = new("b9d462f4-a5d7-4a17-9542-26abf56e5ed9");
    public static readonly Guid DefaultHarpInstrumentationId = new("ae541cca-a333-4d50-8cbe-b5d685cbe7ef");

    // String sub-instrumentations
    public static readonly Guid DefaultViolin1InstrumentationId = new("c18f6eeb-0d4f-4c43-bc67-423e0f8b7cdd");
    public static readonly Guid DefaultViolin2InstrumentationId = new("cb585e1a-9bcc-4d38-aa69-2c5fdf9e6920");
    public static readonly Guid DefaultViolaInstrumentationId = new("f8b2ab85-8338-4bf4-8b76-4e6be6a4749d");
    public static readonly Guid DefaultCelloInstrumentationId = new("4f7f31bc-84bd-45d2-8a5a-6e98f8ab4e88");
    public static readonly Guid DefaultBassInstrumentationId = new("61d6871f-0e96-4741-b2af-36bc0e4f8d28");
}
