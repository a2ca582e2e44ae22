using System;

namespace rallezo.Services.InstrumentsAndSections.Models;

/// <summary>
/// Assigns an instrument to a section and records whether
/// the assignment is built-in or custom.
/// </summary>
/// <param name="SectionId">The section the instrument belongs to.</param>
/// <param name="IsBuiltIn">Specify whether this instrument section assignment
/// was built-in to the system.</param>
/// <param name="EnsembleId">The ensemble the assignment applies to, if any.</param>
public sealed record InstrumentMembershipModel(
    Guid SectionId,
    bool IsBuiltIn = false,
    Guid? EnsembleId = null)
{ };
