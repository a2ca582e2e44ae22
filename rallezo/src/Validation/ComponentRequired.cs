/*
 * Reports a value as invalid only when validation is enabled, the file service says the named
 * component is required for the given arranger and orchestrator, and the value is blank.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;

namespace rallezo.Validation
{
    public static class ComponentRequired
    {
        public static async Task<bool> IsValidWhenComponentRequiredAsync(
            this string value,
            string componentName,
            Arranger arranger,
            Orchestrator orchestrator,
            IFileService fileService,
            bool enableValidation)
        {
            // Returning early here means the file service is never asked when validation is
            // disabled.
            if (!enableValidation)
            {
                return true;
            }

            if (await fileService.IsComponentRequiredAsync(componentName, arranger, orchestrator)
                && string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return true;
        }
    }
}
