namespace rallezo.Services.FileNaming.Templates;

/// <summary>A node of a parsed file name template.</summary>
public abstract record FileNameTemplateNode;
