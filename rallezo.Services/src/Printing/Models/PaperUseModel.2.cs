/*
 * Extends a paper size with five flags saying which print types may use it; each flag is
 * observable and serialised by Newtonsoft.Json. IsInUse reports whether any flag is set, and
 * PrintTypeLookUp maps the fixed type names to PrintType values.
 */
using Avalonia.Media.TextFormatting.Unicode;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using rallezo.Domain.Entities;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using UnitsNet;

namespace rallezo.Services.Printing.Models;

public class PaperUseModel : PaperModel
{
    public static string SingleName = "Single";
    public static string DoubleLongName = "DoubleLong";
    public static string DoubleShortName = "DoubleShort";
    public static string BookletName = "Booklet";
    public static string TwoUpName = "TwoUp";
    /// <summary>
    /// Built once from the name fields when the type loads, in the order Single, DoubleLong,
    /// DoubleShort, Booklet, TwoUp; later changes to those fields do not change it.
    /// </summary>
    public static string[] PrintTypeNames = [SingleName, DoubleLongName, DoubleShortName, BookletName, TwoUpName];

    private bool _single;
    private bool _doubleLong;
    private bool _doubleShort;
    private bool _twoUp;
    private bool _booklet;

    public PaperUseModel()
    {
    }

    /// <summary>
    /// Copies the base fields, then writes the five flags straight into their backing fields, so no
    /// change notices are raised for them.
    /// </summary>
    public PaperUseModel(PaperUseModel paperuseModel): base(paperuseModel)
    {
        _single = paperuseModel.Single;
        _doubleLong = paperuseModel.DoubleLong;
        _doubleShort = paperuseModel.DoubleShort;
        _booklet = paperuseModel.Booklet;
        _twoUp = paperuseModel.TwoUp;
    }

    /// <summary>
    /// All five flags start false, so the result is not in use until one is set.
    /// </summary>
    public PaperUseModel(PaperModel paperModel) : base(paperModel)
    {
    }

    [JsonProperty]
    public bool Single
    {
        get => _single;
        set => this.RaiseAndSetIfChanged(ref _single, value);
    }

    [JsonProperty]
    public bool DoubleLong
    {
        get => _doubleLong;
        set => this.RaiseAndSetIfChanged(ref _doubleLong, value);
    }

    [JsonProperty]
    public bool DoubleShort
    {
        get => _doubleShort;
        set => this.RaiseAndSetIfChanged(ref _doubleShort, value);
    }

    [JsonProperty]
    public bool TwoUp
    {
        get => _twoUp;
        set => this.RaiseAndSetIfChanged(ref _twoUp, value);
    }

    [JsonProperty]
    public bool Booklet
    {
        get => _booklet;
        set => this.RaiseAndSetIfChanged(ref _booklet, value);
    }

    /// <summary>
    /// True if at least one flag is set; a paper with all five false is unused.
    /// </summary>
    public bool IsInUse()
    {
        if (Single) return true;
        else if (DoubleLong) return true;
        else if (DoubleShort) return true;
        else if (Booklet) return true;
        else if (TwoUp) return true;
        
        return false;
    }

    /// <summary>
    /// Builds a new dictionary on each read, so a caller can change its copy without affecting
    /// others; keys are the current values of the name fields.
    /// </summary>
    public static Dictionary<string, PrintType> PrintTypeLookUp { 
        get => new Dictionary<string, PrintType>() { { 
                SingleName, PrintType.Single 
            } ,{ 
                DoubleLongName, PrintType.DoubleLong 
            },{ 
                DoubleShortName, PrintType.DoubleShort 
        },{
                BookletName, PrintType.Booklet 
        },{
                TwoUpName, PrintType.TwoUp
        } };  
    }
}
