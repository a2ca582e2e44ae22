/*
 * Builds FilesContext instances in two ways. The shared context is built on first request, then
 * cached and returned on every later call, and it tries to keep file versions in a HistoryFolder.
 * Independent contexts are new on each call, are flagged with IsIndependent and keep no file
 * versions.
 */
using System;
using System.IO;
using rallezo.Context.History;
using rallezo.Services.History;

namespace rallezo.Context
{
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
            return _sharedContext ?? (_sharedContext = CreateWithFileVersions());
        }

        private FilesContext CreateWithFileVersions()
        {
            var context = new FilesContext(_serviceProvider);

            // IO or access errors while enabling versions are swallowed, so the shared context is
            // still returned, just without versions.
            try
            {
                // Versions are kept only when the history context is the concrete HistoryContext
                // and the provider supplies a HistoryFolder. Otherwise this step is skipped.
                if (context.HistoryContext is HistoryContext history
                    && _serviceProvider.GetService(typeof(HistoryFolder)) is HistoryFolder folder)
                {
                    history.KeepFileVersionsIn(folder);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            return context;
        }

        public IFilesContext CreateIndependent()
        {
            return new FilesContext(_serviceProvider)
            {
                IsIndependent = true
            };
        }
    }
}
