/*
 * Record with a file name, page indices and a MoveBy offset; the list makes equality compare by
 * reference, not contents.
 */
using System.Collections.Generic;

namespace rallezo.Interactions;

public record PagesMovedPayload(string FullFileName, List<int> PageIndicesToMove, int MoveBy);
