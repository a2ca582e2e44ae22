/*
 * A text-formatted canvas object that also carries a template string, empty by default.
 */
using System;

namespace rallezo.Services.Editor.Models;

public class WorkDetailsCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public string TextTemplate { get; set; } = String.Empty;
}
