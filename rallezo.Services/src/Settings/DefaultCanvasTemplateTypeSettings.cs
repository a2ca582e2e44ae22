/*
 * Fixed GUIDs for the five built-in template types; FrontCoverId and TacetSheetId name kinds of
 * template, distinct from FrontCoverCanvasTemplateId and TacetSheetCanvasTemplateId in
 * DefaultCanvasTemplateSettings.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Seeded canvas-template-type identifiers for the built-in template types.
/// </summary>
public static class DefaultCanvasTemplateTypeSettings
{
    public static readonly Guid FrontCoverId = new("b9292109-0635-4b4b-bf69-3f78624bfec1");
    public static readonly Guid BlankPageId = new("327c6e5f-1408-4dd8-93d5-9e67d3162b5d");
    public static readonly Guid FrontMatterId = new("0b5c8e25-5d60-482b-b9b1-a53798e9673e");
    public static readonly Guid BackCoverId = new("807a9857-60ee-4713-b4bd-4f700e85848b");
    public static readonly Guid TacetSheetId = new("ac9eec7e-b5b4-47c4-8bd3-01e5be3ae389");
}
