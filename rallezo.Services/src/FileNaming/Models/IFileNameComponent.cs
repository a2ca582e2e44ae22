/*
 * A clonable file name component pairing display text with its token.
 */
using System;

namespace rallezo.Services.FileNaming.Models
{
    public interface IFileNameComponent : ICloneable
    {
        string DisplayText { get; set; }

        string Token { get; set; }
    }
}
