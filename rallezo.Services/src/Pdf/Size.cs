/*
 * A record struct holding a mutable width and height pair, compared by value.
 */
using System.Diagnostics.CodeAnalysis;

namespace rallezo.Services.Pdf;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record struct Size(double Width, double Height) : IEquatable<Size> {
    public double Width { get; set; } = Width;

    public double Height { get; set; } = Height;
}
