/*
 * Contract for loading and saving the editor's canvas objects and page templates. Each kind of
 * canvas object has its own lookup by id. Templates can be read one at a time or filtered by ids,
 * page type, mandatory and in-use flags, all of which default to null, and they are saved in bulk.
 * Default canvas objects are created on request. Two members are synchronous: one builds the
 * factory default template for a template id, and the other lists the work components a given
 * template uses.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas
{
    public interface IEditorService
    {
        Task<TextCanvasObjectModel> GetTextCanvasObjectModelByIdAsync(Guid id);
        Task<PartInstrumentsCanvasObjectModel> GetPartInstrumentsCanvasObjectModelByIdAsync(Guid id);
        Task<PartNumbersCanvasObjectModel> GetPartNumbersCanvasObjectModelByIdAsync(Guid id);
        Task<WorkDetailsCanvasObjectModel> GetWorkDetailsCanvasObjectModelByIdAsync(Guid id);
        Task<ImageCanvasObjectModel> GetImageCanvasObjectModelByIdAsync(Guid id);
        Task<RectangleCanvasObjectModel> GetRectangleCanvasObjectModelByIdAsync(Guid id);
        Task CreateDefaultCanvasObjectsIfRequiredAsync();
        Task<IEnumerable<CanvasTemplateTypeModel>> GetCanvasTemplateTypesAsync();
        Task<CanvasTemplateModel> GetCanvasTemplateAsync(Guid id);
        Task<IEnumerable<CanvasTemplateModel>> GetCanvasTemplatesAsync(IEnumerable<Guid>? ids = null, PageType? pageType = null, bool? isMandatory = null,
            bool? isInUse = null);
        Task SaveCanvasTemplatesAsync(IEnumerable<CanvasTemplateModel> canvasTemplateModels);
        CanvasTemplateModel GetFactoryDefaultCanvasTemplate(Guid templateId);
        List<string> GetWorkComponentsUsedForCanvasTemplate(CanvasTemplateModel canvasTemplateModel);
    }
}
