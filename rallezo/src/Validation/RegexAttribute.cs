/*
 * Validation attribute that checks a non-empty string against the pattern given to its constructor
 * and lets null, empty and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace rallezo.Validation;

public class RegexAttribute : ValidationAttribute
{
    private readonly string _pattern;

    public RegexAttribute(string pattern)
    {
        _pattern = pattern;
    }

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        if (value is not string str || string.IsNullOrEmpty(str))
        {
            // Ok to be null or empty
            return ValidationResult.Success;
        }

        // IsMatch succeeds if the pattern matches anywhere in the text, unless the pattern itself
        // is anchored.
        var regex = new Regex(_pattern);
        var stringValue = str;

        // The fixed URL wording is used only when neither ErrorMessage nor
        // ErrorMessageResourceName is set. Otherwise FormatErrorMessage fills in the field's
        // display name.
        return regex.IsMatch(stringValue) ?
            ValidationResult.Success :
            new ValidationResult(ErrorMessage is null && ErrorMessageResourceName is null ? "The field is not a valid URL format." : FormatErrorMessage(validationContext.DisplayName));
    }
}
