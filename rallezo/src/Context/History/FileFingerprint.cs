/*
 * What a file on disk looked like at one moment: its length, its last write time and a hash of its
 * content. The history compares fingerprints to tell whether a file was changed behind its back.
 */
using System.Security.Cryptography;

namespace rallezo.Context.History;

public sealed record FileFingerprint(long Length, DateTime LastWriteTimeUtc, string Hash)
{
    /// <summary>
    /// The file's fingerprint now, or null when there is no file at the path.
    /// </summary>
    public static FileFingerprint? Of(string fullFileName)
    {
        var info = new FileInfo(fullFileName);
        if (!info.Exists) return null;

        using var stream = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return new FileFingerprint(info.Length, info.LastWriteTimeUtc, hash);
    }

    /// <summary>
    /// Whether the file at the path still has the given fingerprint; a null fingerprint matches
    /// only a missing file. Content decides, so a file only touched still matches.
    /// </summary>
    public static bool Matches(string fullFileName, FileFingerprint? fingerprint)
    {
        var now = Of(fullFileName);
        if (now is null || fingerprint is null) return now is null && fingerprint is null;
        return now.Length == fingerprint.Length && now.Hash == fingerprint.Hash;
    }
}
