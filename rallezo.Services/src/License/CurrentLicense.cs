/*
 * Keeps the session's active license in memory: Set replaces Details with the result of parsing a
 * token, and Clear drops it, so a null Details means no license is held.
 */
namespace rallezo.Services.License;


/// <summary>
/// Holder for the currently active license; read by anything that needs to know
/// the current tier without going back to the server.
/// </summary>
public sealed class CurrentLicense : ICurrentLicense
{
	public LicenseDetails? Details { get; private set; }


	/// <summary>
	/// Parses a raw token into <see cref="Details"/> - see <see cref="LicenseDetails.FromToken"/>.
	/// </summary>
	/// <param name="isKeptCopy">Passed on to <see cref="LicenseDetails.FromToken"/>.</param>
	public void Set(string token, DateTime worksOfflineUntilUtc, bool isKeptCopy) =>
		Details = LicenseDetails.FromToken(token, worksOfflineUntilUtc, isKeptCopy);


	public void Clear() => Details = null;
}
