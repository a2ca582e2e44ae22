namespace rallezo.Context.History;

using System;
using Services.FileNaming.Models;

/// <summary>
/// Where the program was, when a step was begun: the view it was made in, the file
/// selected in it, and the page showing. It is captured once, when the step begins,
/// and rides on the step.
/// </summary>
public sealed record HistoryLocation(Type View, Guid? SelectedFileId, int PageIndex);
