using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.FileNaming
{
    /// <summary>
    /// The file numbers a section's players are named with: all of the
    /// section's players, in order, with the function that gives each one
    /// its own number.
    /// </summary>
    public sealed record SectionFileNumbers(
        IReadOnlyList<PlayerModel> Players,
        Func<PlayerModel, string> NumberOf);
}
