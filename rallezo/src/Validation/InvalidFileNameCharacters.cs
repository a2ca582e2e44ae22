/*
 * Turns the portable file-name character check into translated messages, both through a
 * data-annotation attribute on string members and through extension helpers with a message
 * delegate. Both paths get the translation source from the app's services and join the offending
 * characters with commas.
 */
using rallezo.Services.FileNaming;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Validation;

public class FileNameCharactersAttribute : ValidationAttribute
{
    private static ISet<char> GetInvalidCharacters(string testName)
    {
        // The hash set drops repeats, so a name with the same bad character twice lists it once
        // and uses the singular wording.
        return PortableFileName.InvalidCharacters(testName).ToHashSet();
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string str)
        {
            var localizer = App.GetService<Lang.TranslationSource>();
            var invalidChars = GetInvalidCharacters(str);
            // One bad character selects "InvalidCharacter" and two or more select
            // "InvalidCharacters". The message is built even when nothing is wrong, but it is only
            // returned when a character is found, and a set ErrorMessage takes its place.
            var key = invalidChars.Count > 1 ? "InvalidCharacters" : "InvalidCharacter";
            var message = localizer.GetString(key, string.Join(", ", invalidChars));
            if (invalidChars.Count > 0)
            {
                return new ValidationResult(ErrorMessage ?? message);
            }

            return ValidationResult.Success;
        }

        // Values that are not strings, null included, always pass.
        return ValidationResult.Success;
    }
}

public static class InvalidFileNameCharacters
{
    public static ISet<char> GetInvalidFileNameCharacters(this string testName)
    {
        return PortableFileName.InvalidCharacters(testName).ToHashSet();
    }

    public static bool HasInvalidFileNameCharacters(this string testName)
    {
        return PortableFileName.HasInvalidCharacters(testName);
    }

    public static Func<string?, string> GetMessage = (string? value) =>
    {
        // Null gives an empty message and the translation source is not looked up.
        if (value == null)
            return string.Empty;

        var localizer = App.GetService<Lang.TranslationSource>();
        var invalidChars = GetInvalidFileNameCharacters(value);
        var key = invalidChars.Count > 1 ? "InvalidCharacters" : "InvalidCharacter";
        return localizer.GetString(key, string.Join(", ", invalidChars));
    };
}
