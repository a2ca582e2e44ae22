/*
 * Manages quick instrumentations. Built-in presets can be added when required or applied as a set,
 * stored instrumentations are read and updated in bulk, and ReadTextFromBefore3Async runs as a
 * cancellable call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.QuickInstrumentations.BuiltIn;
using rallezo.Services.QuickInstrumentations.Models;

namespace rallezo.Services.QuickInstrumentations;
public interface IQuickInstrumentationService 
    {
    Task AddBuiltInIfRequiredAsync(BuiltInQuickInstrumentation preset);
    Task UseBuiltInStructuresAsync(IEnumerable<BuiltInQuickInstrumentation> presets);
    /// <summary>
    /// Every filter is optional: inUseOnly defaults to false, and ensembleId and designations
    /// default to null.
    /// </summary>
    Task<IEnumerable<QuickInstrumentationModel>> GetQuickInstrumentationsAsync(bool inUseOnly = false, Guid? ensembleId = null, PartDesignationWords? designations = null);
    Task UpdateQuickInstrumentationsAsync(IEnumerable<QuickInstrumentationModel> quickInstrumentationModels);
    Task ReadTextFromBefore3Async(CancellationToken cancellationToken = default);
    }
