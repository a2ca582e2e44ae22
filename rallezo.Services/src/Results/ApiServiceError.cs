/*
 * Describes one error: a message that defaults to "Error", plus an optional key and raw value. A
 * string converts implicitly into an error whose Message is that string, and ToString returns only
 * the message.
 */
namespace rallezo.Services.Results
{
    public class ApiServiceError
    {
        public string Message { get; set; } = "Error";

        public ApiServiceError() { }

        public ApiServiceError(string message)
        {
            Message = message;
        }

        public static implicit operator ApiServiceError(string message)
        {
            return new ApiServiceError(message);
        }

        public string? Key { get; set; }

        public object? RawValue { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
