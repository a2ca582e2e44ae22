/*
 * Reports whether the process runs with Windows package identity.
 */
namespace rallezo.Services.Windows.Helpers
{
    public static class WindowsStoreHelpers
    {
        public static bool IsPackagedWindowsApp()
        {
            try
            {
                // Package.Current throws without package identity, and any exception counts as
                // unpackaged.
                global::Windows.ApplicationModel.Package package = global::Windows.ApplicationModel.Package.Current;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
