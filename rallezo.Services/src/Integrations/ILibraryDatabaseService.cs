/*
 * Library search contract: SearchLibrary matches composer and title and can be cancelled; GetWork
 * fetches one work by string id and may yield null.
 */
using rallezo.Services.Integrations.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Integrations
{
    public interface ILibraryDatabaseService
    {
        Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title, LibrarySearchContext context, CancellationToken cancellationToken = default);
        Task<FoundWorkModel?> GetWork(string Id, LibrarySearchContext context);
    }
}
