/*
 * Holds the string names that identify messages on the message bus. They cover file selection,
 * page numbers, page and file edits, saved objects, sign-out and settings import. Senders and
 * listeners must use the same constant to reach each other.
 */
namespace rallezo.Interactions;

/// <summary>
/// Names of the messages sent over the message bus.
/// </summary>
public static class MessageBusContracts
{
    /// <summary>
    /// nameof sets each value to the constant's own name, so renaming a constant changes the
    /// message name that all senders and listeners use.
    /// </summary>
    public const string SelectedFileChanged = nameof(SelectedFileChanged);
    public const string PageNumberChanged = nameof(PageNumberChanged);
    public const string AddSplitFiles = nameof(AddSplitFiles);
    public const string FilesRemoved = nameof(FilesRemoved);
    public const string FilesAdded = nameof(FilesAdded);
    public const string PagesRemoved = nameof(PagesRemoved);
    public const string PagesInserted = nameof(PagesInserted);
    public const string PageDuplicated = nameof(PageDuplicated);
    public const string PagesMoved = nameof(PagesMoved);
    public const string FileContentReplaced = nameof(FileContentReplaced);
    public const string ObjectsSavedIntoFile = nameof(ObjectsSavedIntoFile);
    public const string SignOutRequested = nameof(SignOutRequested);
    public const string SettingsImportCompleted = nameof(SettingsImportCompleted);
}
