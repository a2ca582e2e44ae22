namespace rallezo.Services.FileNaming.Templates;

/// <summary>A problem with a file name template's text.</summary>
public sealed record FileNameTemplateDiagnostic(FileNameTemplateProblem Problem, int Position, string Text);
