/*
 * Delegate returning the ILibraryDatabaseService to use for a given LibraryDatabaseType.
 */
namespace rallezo.Services.Integrations
{
    public delegate ILibraryDatabaseService LibraryDatabaseServiceFactory(LibraryDatabaseType libraryDatabaseType);
}
