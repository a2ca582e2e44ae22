/*
 * Answers platform questions: whether this is a packaged Windows app, and which title-bar
 * double-click action to apply.
 */
namespace rallezo.Services.CrossPlatform
{
    public interface ICrossPlatformService
    {
        bool IsPackagedWindowsApp();

        TitleBarDoubleClickAction GetTitleBarDoubleClickAction();
    }

    public enum TitleBarDoubleClickAction
    {
        Maximise,
        Minimise,
        None,
    }
}
