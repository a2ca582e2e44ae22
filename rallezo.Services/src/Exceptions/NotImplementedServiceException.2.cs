/*
 * Service exception for a method without an implementation, forwarding key, parameters and any
 * inner exception to ServiceException.
 */
using System;

namespace rallezo.Services.Exceptions;

public class NotImplementedServiceException : ServiceException
{
    /// <summary>
    /// Without an explicit key this uses "MethodNotImplemented"; every argument becomes an error
    /// parameter.
    /// </summary>
    public NotImplementedServiceException(params string[] errorParameters) : base("MethodNotImplemented", errorParameters)
    {
    }

    public NotImplementedServiceException(string errorKey, params string[] errorParameters) : base(errorKey, errorParameters)
    {
    }

    public NotImplementedServiceException(Exception innerException, string errorKey, params string[] errorParameters) : base(innerException,
        errorKey, errorParameters)
    {
    }
}
