namespace rallezo.Services.CrossPlatform;

/// <summary>
/// What double-clicking a title bar does, as set in the macOS preferences.
/// </summary>
public static class TitleBarDoubleClick
{
    /// <summary>
    /// The action for the "double-click" setting; where that setting is absent,
    /// the older "minimise on double-click" setting decides.
    /// </summary>
    public static TitleBarDoubleClickAction FromMacSettings(string? actionOnDoubleClick, bool? miniaturizeOnDoubleClick) =>
        actionOnDoubleClick switch
        {
            "Maximize" => TitleBarDoubleClickAction.Maximise,
            "Minimize" => TitleBarDoubleClickAction.Minimise,
            "None" => TitleBarDoubleClickAction.None,
            null when miniaturizeOnDoubleClick == true => TitleBarDoubleClickAction.Minimise,
            _ => TitleBarDoubleClickAction.Maximise,
        };
}
