namespace rallezo.Services.FileNaming.Templates;

/// <summary>Placeholder mapping to a field of <see cref="rallezo.Services.FileNaming.Models.IFile"/>.</summary>
public sealed record FileNameTokenNode(string Key) : FileNameTemplateNode;
