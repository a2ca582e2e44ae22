using rallezo.Services.CrossPlatform;

namespace rallezo.Services.Windows.CrossPlatform
{
    public class WindowsCrossPlatformService : ICrossPlatformService
    {
        public bool IsPackagedWindowsApp()
        {
            try
            {
                // Reading Package.Current throws when there is no package identity, which maps to
                // false.
                global::Windows.ApplicationModel.Package package = global::Windows.ApplicationModel.Package.Current;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Windows has no setting for this: a double-click on a title bar maximises or restores.
        public TitleBarDoubleClickAction GetTitleBarDoubleClickAction() => TitleBarDoubleClickAction.Maximise;
    }
}
