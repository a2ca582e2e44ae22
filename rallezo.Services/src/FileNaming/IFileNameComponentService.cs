/*
 * Keeps file name components in two lists, in use and not in use. The lists are read separately
 * and saved together in one call.
 */
using rallezo.Services.FileNaming.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.FileNaming
{
#nullable disable
    public interface IFileNameComponentService
    {
        Task<IEnumerable<FileNameComponentModel>> GetInUseFileNameComponents();

        Task<IEnumerable<FileNameComponentModel>> GetNotInUseFileNameComponents();

        /// <summary>
        /// Callers pass both complete lists at once, even when only one of them has changed.
        /// </summary>
        Task SaveFileNameComponents(
            IEnumerable<FileNameComponentModel> inUseFileNameComponentModels,
            IEnumerable<FileNameComponentModel> notInUseFileNameComponentModels);

        /// <summary>
        /// Ensures that the specified component exists; will add it to the end of
        /// the "not in use" components if it does not exist
        /// </summary>
        Task AddFileNameComponentIfNotExistsAsync(string componentName);
    }
}
