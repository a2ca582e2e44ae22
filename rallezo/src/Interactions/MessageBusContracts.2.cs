/*
 * Names message-bus contracts as string constants. Each value is built with nameof inside an
 * interpolated string, so it equals the constant's own name; for example, PagesMoved holds
 * "PagesMoved". Renaming a constant therefore also changes the message name that every user of it
 * relies on.
 */
namespace rallezo.Interactions;

public static class MessageBusContracts
{
    public const string SelectedFileChanged = $"{nameof(SelectedFileChanged)}";
    public const string PageNumberChanged = $"{nameof(PageNumberChanged)}";
    public const string AddSplitFiles = $"{nameof(AddSplitFiles)}";
    public const string FilesRemoved = $"{nameof(FilesRemoved)}";
    public const string PagesRemoved = $"{nameof(PagesRemoved)}";
    public const string PagesInserted = $"{nameof(PagesInserted)}";
    public const string PageDuplicated = $"{nameof(PageDuplicated)}";
    public const string PagesMoved = $"{nameof(PagesMoved)}";
    public const string SignOutRequested = $"{nameof(SignOutRequested)}";
    public const string SettingsImportCompleted = $"{nameof(SettingsImportCompleted)}";
}
