/*
 * Service exception for an invalid argument; each constructor passes its key, parameters and any
 * inner exception to ServiceException.
 */
using System;

namespace rallezo.Services.Exceptions;

public class ArgumentServiceException : ServiceException
{
    /// <summary>
    /// Loose string arguments bind to the keyed overload, so this "InvalidArgumentSupplied" default
    /// is reached only with no arguments or an explicit array.
    /// </summary>
    public ArgumentServiceException(params string[] errorParameters) : base("InvalidArgumentSupplied", errorParameters)
    {
    }

    public ArgumentServiceException(string errorKey, params string[] errorParameters) : base(errorKey, errorParameters)
    {
    }

    public ArgumentServiceException(Exception innerException, string errorKey, params string[] errorParameters) : base(innerException,
        errorKey, errorParameters)
    {
    }
}
