/*
 * CreateShared builds one FilesContext on its first call and returns that same instance afterward,
 * while CreateIndependent returns a new context on every call.
 */
using System;

namespace rallezo.Context;

public class FilesContextFactory : IFilesContextFactory
{
    private readonly IServiceProvider _serviceProvider;
    private IFilesContext? _sharedContext;

    public FilesContextFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IFilesContext CreateShared()
    {
        return _sharedContext ??= new FilesContext(_serviceProvider);
    }

    public IFilesContext CreateIndependent()
    {
        return new FilesContext(_serviceProvider);
    }
}
