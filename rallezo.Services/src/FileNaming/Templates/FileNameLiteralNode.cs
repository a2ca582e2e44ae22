namespace rallezo.Services.FileNaming.Templates;

/// <summary>Text in the template that is not a token or conditional — inserted verbatim.</summary>
public sealed record FileNameLiteralNode(string Text) : FileNameTemplateNode;
