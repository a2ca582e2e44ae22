/*
 * Tells whether the app is running as a packaged Windows application.
 */
namespace rallezo.Services.CrossPlatform;

public interface ICrossPlatformService
{
    bool IsPackagedWindowsApp();
}
