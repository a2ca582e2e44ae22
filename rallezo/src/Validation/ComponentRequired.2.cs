/*
 * Reports a string as valid when validation is switched off, or when the file service says the
 * named component is not required for the given arranger and orchestrator, or when the string has
 * non-whitespace content.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Validation;

public static class ComponentRequired
{
    public static async Task<bool> IsValidWhenComponentRequiredAsync(this string value, string componentName, Arranger arranger, Orchestrator orchestrator, IFileService fileService, bool enableValidation)
    {
        if (!enableValidation)
            return true;

        // The service lookup runs first, so it is awaited even when the value is filled in; a
        // required component with a null, empty or whitespace value is the only failing case.
        if(await fileService.IsComponentRequiredAsync(componentName, arranger, orchestrator) && string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return true;
    }
}
