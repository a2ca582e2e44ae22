// Stands in for the key that Microsoft's sign-in service and the vendor's web API share: the sign-in
// stand-in signs its tokens with it, and the account server stand-in (stubs/AccountServer, which
// compiles this file too) checks them with it.
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Identity.Client;

internal static class SignInKey
{
    /// <summary>
    /// The text of the setting RALLEZO_SIGNIN_KEY, or else of the file signin.key in the app's data
    /// folder, which whichever side starts first creates.
    /// </summary>
    internal static byte[] Read(string? setting)
    {
        var text = setting;
        if (string.IsNullOrWhiteSpace(text))
        {
            var folder = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rallezo");
            var path = Path.Join(folder, "signin.key");
            Directory.CreateDirectory(folder);
            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                stream.Write(Encoding.UTF8.GetBytes(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
            }
            catch (IOException) when (File.Exists(path))
            {
            }
            text = File.ReadAllText(path);
        }
        return Encoding.UTF8.GetBytes(text.Trim());
    }
}
