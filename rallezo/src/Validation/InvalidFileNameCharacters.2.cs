/*
 * String extensions that find the characters Path.GetInvalidFileNameChars rejects. A message
 * delegate turns them into localized text using the same singular or plural key choice as the
 * validation attribute.
 */
using rallezo.Lang;

namespace rallezo.Validation;

    public static class InvalidFileNameCharacters
{
    public static ISet<char> GetInvalidFileNameCharacters(this string testName)
    {
        var invalidCharsToCheck = Path.GetInvalidFileNameChars();
        return testName.Where(c => invalidCharsToCheck.Contains(c)).ToHashSet();
    }


    public static bool HasInvalidFileNameCharacters(this string? testName)
    {
        var invalidCharsToCheck = Path.GetInvalidFileNameChars();
        // A null string gives a null set, so null input counts as having no invalid characters.
        var invalidChars = testName?.Where(c => invalidCharsToCheck.Contains(c)).ToHashSet();

        return invalidChars != null && invalidChars.Count > 0;
    }

    /// <summary>
    /// Null yields an empty message. Otherwise a value with one distinct bad character uses
    /// "InvalidCharacter", and two or more use "InvalidCharacters", with the characters listed.
    /// </summary>
    public static Func<string?, string?> GetMessage = (value) =>
    {
        if (value is null) return string.Empty;

        var translationSource = App.GetService<TranslationSource>();

        var invalidChars = GetInvalidFileNameCharacters(value);

        var resourceName = invalidChars.Count > 1 ? "InvalidCharacters" : "InvalidCharacter";
        return translationSource.GetString(resourceName, string.Join(", ", invalidChars));
    };
}
