/*
 * Wraps a service call's outcome as either data or a set of errors, built only through the static
 * Ok and Error factories because the constructor is private. Every factory goes through the
 * constructor, which copies any errors into a new HashSet, so duplicates collapse by ErrorResult's
 * equality. Success is computed from state: a result fails when it holds any error or its Data is
 * null, so Ok(null) fails with no errors. The Add methods change this instance and return it for
 * chaining, which can turn an Ok result into a failure while Data stays set.
 */
using System.Diagnostics.CodeAnalysis;


namespace rallezo.Services.Results;

/// <summary>
/// Represents the outcome of a service call, holding either data or errors.
/// </summary>
public class ServiceResult<TData>
{
    private ServiceResult( TData data, IEnumerable<ErrorResult> errors )
    {
        Data = data;
        // A null errors argument gives an empty set rather than null, because IsFailure calls
        // Errors.Any, which would throw on null.
        if (errors == null)
            Errors = new HashSet<ErrorResult>();
        else
            Errors = new HashSet<ErrorResult>( errors );
    }

    /// <summary>
    /// Constructs a successful result.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static ServiceResult<TData> Ok( TData data )
    {
        return new ServiceResult<TData>( data, null );
    }

    /// <summary>
    /// Constructs an erroneous result, which also has no data.
    /// </summary>
    /// <param name="error"></param>
    /// <returns></returns>
    public static ServiceResult<TData> Error( ErrorResult error )
    {
        // Data becomes default, which is null for reference and nullable types and so fails even
        // without errors; for a non-nullable value type such as int, default is 0, so failure
        // depends on the errors alone.
        return new ServiceResult<TData>( default, [error] );
    }

    /// <summary>
    /// Constructs an erroneous result with <paramref name="errorKey"/> and <paramref name="errorParameters"/> used by <see cref="Constants.Loc"/> to translate the error.
    /// </summary>
    /// <param name="errorKey"></param>
    /// <param name="errorParameters"></param>
    /// <returns></returns>
    public static ServiceResult<TData> Error( string errorKey, params string[] errorParameters )
    {
        var error = new ErrorResult( errorKey, errorParameters );
        return new ServiceResult<TData>( default, [error] );
    }

    /// <summary>
    /// Constructs an erroneous result.
    /// </summary>
    /// <param name="errors"></param>
    /// <returns></returns>
    public static ServiceResult<TData> Error( IEnumerable<ErrorResult> errors )
    {
        // A null or empty sequence here adds no errors, so with a non-nullable value type TData
        // this result reports success.
        return new ServiceResult<TData>( default, errors );
    }

    /// <summary>
    /// Data to return.
    /// </summary>
    public TData Data { get; set; }

    /// <summary>
    /// All unique errors encountered with the caller. 
    /// </summary>
    public HashSet<ErrorResult> Errors { get; set; }

    /// <summary>
    /// Indicates whether there are no errors encountered within the call and the data is present.
    /// </summary>
    /// <returns></returns>
    [MemberNotNullWhen( true, nameof(Data) )]
    public bool IsSuccess => !IsFailure;

    /// <summary>
    /// Indicates whether there are any errors in the call or the data is missing.
    /// </summary>
    /// <returns></returns>
    public bool IsFailure => Errors.Any() || Data == null;

    /// <summary>
    /// Adds a new <see cref="ErrorResult"/> to this result object.
    /// </summary>
    /// <param name="error"></param>
    /// <returns></returns>
    public ServiceResult<TData> AddError( ErrorResult error )
    {
        Errors.Add( error );
        return this;
    }

    /// <summary>
    /// Adds new <see cref="ErrorResult"/>s to this result object.
    /// </summary>
    /// <param name="errors"></param>
    /// <returns></returns>
    public ServiceResult<TData> AddErrors( IEnumerable<ErrorResult> errors )
    {
        // HashSet.Add skips errors that are already present, so repeating an error leaves the
        // count unchanged; a null sequence throws at this foreach.
        foreach (var error in errors)
            Errors.Add( error );
        return this;
    }

    /// <summary>
    /// Adds a new <see cref="ErrorResult"/> to this result object.
    /// </summary>
    /// <param name="errorKey"></param>
    /// <param name="errorParameters"></param>
    /// <returns></returns>
    public ServiceResult<TData> AddError( string errorKey, params string[] errorParameters )
    {
        Errors.Add( new ErrorResult( errorKey, errorParameters ) );
        return this;
    }
}
