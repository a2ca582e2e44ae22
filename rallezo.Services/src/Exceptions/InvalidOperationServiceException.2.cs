/*
 * Service exception for an invalid operation, forwarding its key, parameters and any inner
 * exception to ServiceException.
 */
using System;

namespace rallezo.Services.Exceptions;

public class InvalidOperationServiceException : ServiceException
{
    /// <summary>
    /// The keyless constructor fixes the key to "InvalidArgumentSupplied"; pass a key through the
    /// next overload when another is needed.
    /// </summary>
    public InvalidOperationServiceException(params string[] errorParameters) : base("InvalidArgumentSupplied", errorParameters)
    {
    }

    public InvalidOperationServiceException(string errorKey, params string[] errorParameters) : base(errorKey, errorParameters)
    {
    }

    public InvalidOperationServiceException(Exception innerException, string errorKey,
        params string[] errorParameters) : base(innerException, errorKey, errorParameters)
    {
    }
}
