/*
 * Opens a stream for an app-bundled asset by its relative path.
 */
using System.IO;

namespace rallezo.Services.Canvas
{
    /// <summary>
    /// Opens assets that ship with the app
    /// </summary>
    public interface IAppAssetProvider
    {
        Stream Open(string relativePath);
    }
}
