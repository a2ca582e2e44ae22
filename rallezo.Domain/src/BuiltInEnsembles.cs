/*
 * Supplies the built-in ensemble as one Ensemble row plus its names in five cultures, all linked
 * through SymphonyOrchestraId.
 */
namespace rallezo.Domain.Entities;

/// <summary>
/// The ensembles that come with the application, with their names in each supported culture.
/// </summary>
public static class BuiltInEnsembles
{
	/// <summary>
	/// A fixed Guid, so the ensemble and its names always refer to the same key.
	/// </summary>
	public static readonly Guid SymphonyOrchestraId = new("5d0f3c2a-8a51-4f8e-9c1b-7a4e2f6b9d10");

	public static readonly Ensemble[] Ensembles =
	[
		new Ensemble { Id = SymphonyOrchestraId, IsBuiltIn = true, DisplayIndex = 0 },
	];

	public static readonly EnsembleName[] Names =
	[
		Name("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e01", SymphonyOrchestraId, "en", "Symphony Orchestra"),
		Name("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e02", SymphonyOrchestraId, "fr", "Orchestre symphonique"),
		Name("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e03", SymphonyOrchestraId, "pl", "Orkiestra symfoniczna"),
		Name("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e04", SymphonyOrchestraId, "sv", "Symfoniorkester"),
		Name("c3a1f0b2-5e44-4c1a-8f0e-2b7d9a6c1e05", SymphonyOrchestraId, "fi", "Sinfoniaorkesteri"),
	];

	/// <summary>
	/// Each name gets its key from a fixed string and is marked default, giving one default name
	/// per culture.
	/// </summary>
	private static EnsembleName Name(string id, Guid ensembleId, string culture, string name) =>
		new()
		{
			Id = new Guid(id),
			EnsembleId = ensembleId,
			Culture = culture,
			Name = name,
			IsDefault = true,
		};
}
