/*
 * Immutable snapshot of sheet size, printable-area bounds and sizes, margins and orientation, all
 * in points.
 */
namespace rallezo.Services.Mac.Printing.Models;

/// <summary>
/// Fields are stored as given; nothing checks that they agree with each other.
/// </summary>
public sealed record MacPageGeometryModel(
    double PaperWidthPoints,
    double PaperHeightPoints,
    double PrintableLeftPoints,
    double PrintableRightPoints,
    double PrintableTopPoints,
    double PrintableBottomPoints,
    double PrintableWidthPoints,
    double PrintableHeightPoints,
    double LeftMarginPoints,
    double RightMarginPoints,
    double TopMarginPoints,
    double BottomMarginPoints,
    bool IsLandscape);
