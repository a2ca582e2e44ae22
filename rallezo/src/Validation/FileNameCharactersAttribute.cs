/*
 * Validation attribute that fails a string containing characters from Path.GetInvalidFileNameChars
 * and reports them in a localized message. Non-string and null values pass. A set ErrorMessage
 * replaces the generated text.
 */
using rallezo.Lang;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Validation;

public class FileNameCharactersAttribute : ValidationAttribute
{
    private static ISet<char> GetInvalidCharacters(string testName)
    {
        var invalidCharsToCheck = Path.GetInvalidFileNameChars();
        // The set keeps each bad character once, so "a//b" reports "/" a single time.
        return testName.Where(c => invalidCharsToCheck.Contains(c)).ToHashSet();
    }

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string stringValue)
        {
            var translationSource = App.GetService<TranslationSource>();
            var invalidChars = GetInvalidCharacters(stringValue);

            // One distinct character picks the singular resource key, and two or more pick the
            // plural, with the characters joined by ", ".
            var resourceName = invalidChars.Count > 1 ? "InvalidCharacters" : "InvalidCharacter";
            var exceptionText = translationSource.GetString(resourceName, string.Join(", ", invalidChars));

            // The message is built before this check but is only returned when at least one
            // invalid character was found.
            if (invalidChars.Count > 0)
                return new ValidationResult(ErrorMessage ?? exceptionText);

            return ValidationResult.Success;
        }

        return ValidationResult.Success;
    }
}
