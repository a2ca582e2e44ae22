/*
 * Carries either data or a set of errors from a service call. The factory methods build a success
 * or a failure, and the Add methods append errors and return the same instance so calls can be
 * chained.
 */
using System.Diagnostics.CodeAnalysis;

namespace rallezo.Services.Results;

public class ServiceResult<TData>
{
    private ServiceResult(TData? data, IEnumerable<ErrorResult>? errors)
    {
        Data = data;
        // The HashSet uses ErrorResult's value equality, so an error with the same key and
        // parameters is stored only once.
        Errors = errors is null
            ? new HashSet<ErrorResult>()
            : new HashSet<ErrorResult>(errors);
    }

    public static ServiceResult<TData> Ok(TData data) => new(data, null);

    public static ServiceResult<TData> Error(ErrorResult error) => new(default, [error]);

    public static ServiceResult<TData> Error(string errorKey, params string[] errorParameters)
    {
        var error = new ErrorResult(errorKey, errorParameters);
        return new ServiceResult<TData>(default, [error]);
    }

    public static ServiceResult<TData> Error(IEnumerable<ErrorResult> errors) => new(default, errors);

    public TData? Data { get; set; }

    public HashSet<ErrorResult> Errors { get; set; }

    /// <summary>
    /// Tells the compiler that Data is non-null wherever IsSuccess has been checked as true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Data))]
    public bool IsSuccess => !IsFailure;

    /// <summary>
    /// Ok(null) counts as a failure. A successful result turns into a failure as soon as any error
    /// is added.
    /// </summary>
    public bool IsFailure => Errors.Any() || Data is null;

    public ServiceResult<TData> AddError(ErrorResult error)
    {
        Errors.Add(error);
        return this;
    }

    public ServiceResult<TData> AddErrors(IEnumerable<ErrorResult> errors)
    {
        foreach (var error in errors)
            Errors.Add(error);

        return this;
    }

    public ServiceResult<TData> AddError(string errorKey, params string[] errorParameters)
    {
        Errors.Add(new ErrorResult(errorKey, errorParameters));
        return this;
    }
}
