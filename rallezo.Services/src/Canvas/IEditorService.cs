using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.InstrumentsAndSections;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas
{
    /// <summary>
    /// Logic to manage the objects you can add on to the canvas
    /// </summary>
    public interface IEditorService
    {
        /// <summary>
        /// Returns the <see cref="TextCanvasObjectModel"/> that represents a Short Name canvas object
        /// </summary>
        /// <returns></returns>
        Task<TextCanvasObjectModel> GetTextCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents Part Instruments canvas object
        /// </summary>
        /// <returns></returns>
        Task<PartInstrumentsCanvasObjectModel> GetPartInstrumentsCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents Part Numbers canvas object
        /// </summary>
        /// <returns></returns>
        Task<PartNumbersCanvasObjectModel> GetPartNumbersCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents Work Details canvas object
        /// </summary>
        /// <returns></returns>
        Task<WorkDetailsCanvasObjectModel> GetWorkDetailsCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Image canvas object
        /// </summary>
        /// <returns></returns>
        Task<ImageCanvasObjectModel> GetImageCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Rectangle canvas object
        /// </summary>
        /// <returns></returns>
        Task<RectangleCanvasObjectModel> GetRectangleCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Oval canvas object
        /// </summary>
        /// <returns></returns>
        Task<OvalCanvasObjectModel> GetOvalCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Line canvas object
        /// </summary>
        /// <returns></returns>
        Task<LineCanvasObjectModel> GetLineCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Freeform canvas object
        /// </summary>
        /// <returns></returns>
        Task<FreeformCanvasObjectModel> GetFreeformCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Freeform Line canvas object
        /// </summary>
        /// <returns></returns>
        Task<FreeformLineCanvasObjectModel> GetFreeformLineCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Cut canvas object
        /// </summary>
        /// <returns></returns>
        Task<CutCanvasObjectModel> GetCutCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Returns the object that represents the Excerpt canvas object
        /// </summary>
        /// <returns></returns>
        Task<ExcerptCanvasObjectModel> GetExcerptCanvasObjectModelByIdAsync(Guid id);

        /// <summary>
        /// Ensures that all the default objects exist (and initialises where necessary)
        /// </summary>
        /// <returns></returns>
        Task CreateDefaultCanvasObjectsIfRequiredAsync();

        /// <summary>
        /// Returns all <see cref="CanvasTemplateTypeModel"/>
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<CanvasTemplateTypeModel>> GetCanvasTemplateTypesAsync();

        /// <summary>
        /// Returns a <see cref="CanvasTemplateModel"/> with a specific id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<CanvasTemplateModel> GetCanvasTemplateAsync(Guid id);

        /// <summary>
        /// Returns a set of <see cref="CanvasTemplateModel"/>
        /// </summary>
        /// <param name="ids">The ids of the templates we support. Set to NULL if no filtering is required</param>
        /// <param name="pageType">The page type to filter the results by. Set to NULL if no filtering is required</param>
        /// <param name="isMandatory">Value to filter the results by if it is mandatory or not. Set to NULL if no filtering is required</param>
        /// <param name="isInUse">Value to filter the results by if it is in use. Set to NULL if no filtering is required</param>
        /// <returns></returns>
        Task<IEnumerable<CanvasTemplateModel>> GetCanvasTemplatesAsync(IEnumerable<Guid> ids = null, PageType? pageType = null,
            bool? isMandatory = null, bool? isInUse = null);

        /// <summary>
        /// Saves the set of <see cref="CanvasTemplateModel"/>
        /// </summary>
        /// <returns></returns>
        Task SaveCanvasTemplatesAsync(IEnumerable<CanvasTemplateModel> canvasTemplateModels);

        /// <summary>
        /// Returns a new <see cref="CanvasTemplateModel"/> that represents the factory default version.
        /// CALLER MUST CALL <see cref="CanvasTemplateModel.InitialiseTemplatePropertiesForEditAsync"/> ONCE THE CALLER IS FINISHED WITH THE RESULT
        /// </summary>
        /// <returns></returns>
        CanvasTemplateModel GetFactoryDefaultCanvasTemplate(Guid templateId);

        /// <summary>
        /// Finds which of the specified <see cref="CanvasTemplateModel"/> have WorkComponent canvas objects and returns the set of those that are used
        /// </summary>
        /// <param name="canvasTemplateModel"></param>
        /// <returns></returns>
        List<string> GetWorkComponentsUsedForCanvasTemplate(CanvasTemplateModel canvasTemplateModel);
    }
}
