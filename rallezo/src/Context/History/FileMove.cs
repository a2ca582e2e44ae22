/*
 * One recorded rename: the old path, the new path and the moved file's fingerprint.
 */
using rallezo.Services.History;

namespace rallezo.Context.History;

public sealed record FileMove(string From, string To, FileFingerprint Moved);
