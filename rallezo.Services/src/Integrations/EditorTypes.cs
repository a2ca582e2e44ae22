/*
 * Flags of editor roles; each value is its own bit, so Arranger | Orchestrator equals 6.
 */
using System;

namespace rallezo.Services.Integrations
{
    [Flags]
    internal enum EditorTypes
    {
		None = 0,
		Editor = 1,
		Arranger = 2,
		Orchestrator = 4,
		CriticalEdition = 8,
		Transloat = 16,
		CoAuthor = 32,
		Revisor = 64,
		AdaptedBy = 128,
		CompletedBy = 256,
		ReconstructedBy = 512,
	}
}
