/*
 * A file name part with display text and a token, and it can be cloned.
 */
using ReactiveUI;
using System;

namespace rallezo.Services.FileNaming.Models;

public interface IFileNameComponent : ICloneable
{
    string DisplayText { get; set; }
    string Token { get; set; }
}
