/*
 * Describes one page render: a zoom scale plus optional ids of objects to leave out. A bare scale
 * converts implicitly, with nothing hidden.
 */
using System;
using System.Collections.Generic;

namespace rallezo.ViewModels.Pages;

/// <summary>
/// A page image load request. Carries the zoom scale and optionally the ids of
/// objects to hide in the render.
/// </summary>
public readonly record struct PageImageRequest(
    double Scale,
    IReadOnlyCollection<Guid>? HiddenObjectIds = null)
{
    public static implicit operator PageImageRequest(double scale) => new(scale);
}
