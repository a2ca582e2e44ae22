namespace rallezo.Services.Pdf;

/// <summary>
/// Asks the user for the password of a password protected PDF.
/// </summary>
public interface IPdfPasswordPrompt
{
    /// <summary>
    /// The passwords the user gave this session to try on other protected files.
    /// </summary>
    IReadOnlyList<string> RememberedPasswords { get; }

    /// <summary>
    /// The password the user gives for <paramref name="fileName"/>, or null when they give none.
    /// </summary>
    string? AskForPassword(string fileName, bool afterWrongPassword);
}
