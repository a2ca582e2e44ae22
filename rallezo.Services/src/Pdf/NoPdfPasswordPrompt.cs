namespace rallezo.Services.Pdf;

/// <summary>
/// A password prompt with no one to ask: it remembers nothing and every answer is none, so a
/// protected PDF opens only with the password its model already has.
/// </summary>
public sealed class NoPdfPasswordPrompt : IPdfPasswordPrompt
{
    public static readonly NoPdfPasswordPrompt Instance = new();

    public IReadOnlyList<string> RememberedPasswords => [];

    public string? AskForPassword(string fileName, bool afterWrongPassword) => null;
}
