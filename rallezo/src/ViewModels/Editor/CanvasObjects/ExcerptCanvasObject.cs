/*
 * Marks an excerpt range on a page. The base range class does the marking; this type only names
 * the stored default it starts from and the excerpt model type it saves into.
 */
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using System;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

/// <summary>
/// A <see cref="MarkedRangeCanvasObject"/> that marks an excerpt.
/// </summary>
public class ExcerptCanvasObject : MarkedRangeCanvasObject
{
    public ExcerptCanvasObject(ISettingsService settingsService,
        IEditorService editorService, TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
    }

    /// <summary>
    /// A null result, when no excerpt model has the default ID, goes to the base class unchanged.
    /// </summary>
    protected override async Task<MarkedRangeCanvasObjectModel?> GetDefaultModelAsync() =>
        await _editorService.GetExcerptCanvasObjectModelByIdAsync(
            DefaultCanvasObjectSettings.ExcerptCanvasObjectId);

    public override CanvasObjectModel ToModel() =>
        this.ToRangeModel<ExcerptCanvasObjectModel>();
}
