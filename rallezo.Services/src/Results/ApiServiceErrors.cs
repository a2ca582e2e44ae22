/*
 * Wraps an array of ApiServiceError items. The array is null until it is assigned.
 */
namespace rallezo.Services.Results
{
    public class ApiServiceErrors
    {
        public ApiServiceError[] Errors { get; set; }

        public ApiServiceErrors() { }
    }
}
