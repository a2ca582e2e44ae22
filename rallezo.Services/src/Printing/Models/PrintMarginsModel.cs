/*
 * Immutable value record holding one float margin for each page edge.
 */
namespace rallezo.Services.Printing.Models;

public record PrintMarginsModel(float Left, float Top, float Right, float Bottom);
