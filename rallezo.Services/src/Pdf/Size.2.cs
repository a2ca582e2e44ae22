/*
 * A mutable value type holding a width and a height as doubles, with record-style text output,
 * value equality and deconstruction. Two sizes are equal when both fields compare equal under the
 * default double comparer. The hash mixes both fields, so a size and its swapped counterpart
 * usually hash differently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

#nullable enable

namespace rallezo.Services.Pdf
{
    public struct Size : IEquatable<Size>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _width;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _height;

        public Size(double Width, double Height)
        {
            _width = Width;
            _height = Height;
        }

        public double Width
        {
            readonly get => _width;
            set => _width = value;
        }

        public double Height
        {
            readonly get => _height;
            set => _height = value;
        }

        public override readonly string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Size");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so the output always looks like Size { Width = 3,
            // Height = 4 }, with a space before the closing brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private readonly bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Width = ");
            builder.Append(Width);
            builder.Append(", Height = ");
            builder.Append(Height);
            return true;
        }

        public static bool operator !=(Size left, Size right)
        {
            return !(left == right);
        }

        public static bool operator ==(Size left, Size right)
        {
            return left.Equals(right);
        }

        public override readonly int GetHashCode()
        {
            return EqualityComparer<double>.Default.GetHashCode(_width) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_height);
        }

        public override readonly bool Equals(object? obj)
        {
            return obj is Size other && Equals(other);
        }

        public readonly bool Equals(Size other)
        {
            // Default double equality treats NaN as equal to NaN, unlike the == operator on raw
            // doubles.
            return EqualityComparer<double>.Default.Equals(_width, other._width) && EqualityComparer<double>.Default.Equals(_height, other._height);
        }

        /// <summary>
        /// Lets callers write var (w, h) = size.
        /// </summary>
        public readonly void Deconstruct(out double Width, out double Height)
        {
            Width = this.Width;
            Height = this.Height;
        }
    }
}
