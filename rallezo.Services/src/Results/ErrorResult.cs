/*
 * Error identified by a key and ordered string parameters, compared by value so that equal errors
 * collapse into one inside hash sets. Two results are equal when their keys and all parameters
 * match ordinally, in the same order.
 */
namespace rallezo.Services.Results;

public class ErrorResult
{
    public ErrorResult(string errorKey, params string[] errorParameters)
    {
        ErrorKey = errorKey;
        ErrorParameters = errorParameters;
    }

    public string ErrorKey { get; }

    public string[] ErrorParameters { get; }

    /// <summary>
    /// Only the base fields are compared, so derived errors that differ only in their own
    /// properties count as equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not ErrorResult other)
            return false;

        return Equals(other);
    }

    private bool Equals(ErrorResult other)
    {
        if (ReferenceEquals(this, other))
            return true;

        return StringComparer.Ordinal.Equals(ErrorKey, other.ErrorKey) &&
               ErrorParameters.SequenceEqual(other.ErrorParameters, StringComparer.Ordinal);
    }

    public override int GetHashCode()
    {
        var hash = StringComparer.Ordinal.GetHashCode(ErrorKey);

        foreach (var parameter in ErrorParameters)
            hash = (hash * 397) ^ (parameter is null ? 0 : StringComparer.Ordinal.GetHashCode(parameter));

        return hash;
    }

    /// <summary>
    /// The static object.Equals handles null on either side, then calls the override above.
    /// </summary>
    public static bool operator ==(ErrorResult? left, ErrorResult? right) => Equals(left, right);
    public static bool operator !=(ErrorResult? left, ErrorResult? right) => !Equals(left, right);
}
