/*
 * Library service for when no catalogue is used: searching and loading a work both always throw
 * NotSupportedException instead of returning empty results.
 */
using rallezo.Services.Integrations.Models;

namespace rallezo.Services.Integrations;

public class NoLibraryDatabaseService : ILibraryDatabaseService
{
    public Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title, LibrarySearchContext context, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    public Task<FoundWorkModel> GetWork(string Id, LibrarySearchContext context)
    {
        throw new NotSupportedException();
    }
}
