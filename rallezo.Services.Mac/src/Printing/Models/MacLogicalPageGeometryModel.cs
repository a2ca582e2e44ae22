/*
 * Holds a logical page's width and height and the printer's four margins, all in points, as an
 * immutable record compared by value.
 */
namespace rallezo.Services.Mac.Printing.Models;

public sealed record MacLogicalPageGeometryModel(
    double PageWidthPoints,
    double PageHeightPoints,
    double PrinterLeftMarginPoints,
    double PrinterRightMarginPoints,
    double PrinterTopMarginPoints,
    double PrinterBottomMarginPoints);
