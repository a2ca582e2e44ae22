/*
 * Creates files contexts in two forms, independent or shared.
 */
namespace rallezo.Context;

public interface IFilesContextFactory
{
    IFilesContext CreateIndependent();
    IFilesContext CreateShared();
}
