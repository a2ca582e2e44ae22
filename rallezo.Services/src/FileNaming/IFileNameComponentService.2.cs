/*
 * Contract for the file name components, held as an in-use list and a not-in-use list. The two
 * lists are loaded separately and saved together. A component can be added by name if it is
 * missing, and the service reports whether the player-within-orchestra number is in use.
 */
using rallezo.Services.FileNaming.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.FileNaming;

public interface IFileNameComponentService
{
    Task<IEnumerable<FileNameComponentModel>> GetInUseFileNameComponents();
    Task<IEnumerable<FileNameComponentModel>> GetNotInUseFileNameComponents();
    Task SaveFileNameComponents(IEnumerable<FileNameComponentModel> inUseFileNameComponentModels, IEnumerable<FileNameComponentModel> notInUseFileNameComponentModels);
    Task AddFileNameComponentIfNotExistsAsync(string componentName);
    Task<bool> IsPlayerWithinOrchestraNumberInUseAsync();
}
