/*
 * Rectangle shape, adding nothing to the shared shape properties.
 */
namespace rallezo.Services.Editor.Models;

public class RectangleCanvasObjectModel : ShapeCanvasObjectModel;
