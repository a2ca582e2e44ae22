/*
 * Implements the library service with no database behind it: searching or fetching a work throws
 * NotSupportedException, so callers must not reach either method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Services.Integrations.Models;

namespace rallezo.Services.Integrations
{
    public class NoLibraryDatabaseService : ILibraryDatabaseService
    {
        public Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title)
        {
            throw new NotSupportedException();
        }

        public Task<FoundWorkModel> GetWork(string Id)
        {
            throw new NotSupportedException();
        }
    }
}
