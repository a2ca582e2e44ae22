/*
 * Adds to a paper size one flag per print type, marking whether the paper is used for that type.
 * IsInUse tells whether any flag is set. The static names and the lookup map those flag names to
 * PrintType values for five types; Accordion has neither a flag nor an entry.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using rallezo.Domain.Entities;

namespace rallezo.Services.Printing.Models;

public class PaperUseModel : PaperModel
{
    public PaperUseModel()
    {
        
    }

    /// <summary>
    /// Copies the flags straight into the backing fields, so no change notifications fire while
    /// copying.
    /// </summary>
    public PaperUseModel(PaperUseModel paperuseModel)
        : base(paperuseModel)
    {
        _single = paperuseModel.Single;
        _doubleLong = paperuseModel.DoubleLong;
        _doubleShort = paperuseModel.DoubleShort;
        _booklet = paperuseModel.Booklet;
        _twoUp = paperuseModel.TwoUp;
    }

    /// <summary>
    /// Takes only the paper's base data; all five print-type flags start false.
    /// </summary>
    public PaperUseModel(PaperModel paperModel)
        : base(paperModel)
    {

    }

    public static string SingleName = "Single";

    public bool Single
    {
        get { return _single; }
        set { this.RaiseAndSetIfChanged(ref _single, value); }
    }

    public static string DoubleLongName = "DoubleLong";

    public bool DoubleLong
    {
        get { return _doubleLong; }
        set { this.RaiseAndSetIfChanged(ref _doubleLong, value); }
    }

    public static string DoubleShortName = "DoubleShort";

    public bool DoubleShort
    {
        get { return _doubleShort; }
        set { this.RaiseAndSetIfChanged(ref _doubleShort, value); }
    }

    public static string TwoUpName = "TwoUp";

    public bool TwoUp
    {
        get { return _twoUp; }
        set { this.RaiseAndSetIfChanged(ref _twoUp, value); }
    }

    public static string BookletName = "Booklet";

    public bool Booklet
    {
        get { return _booklet; }
        set { this.RaiseAndSetIfChanged(ref _booklet, value); }
    }

    /// <summary>
    /// Returns true as soon as one flag is set; a paper with all five flags false is not in use.
    /// </summary>
    public bool IsInUse()
    {
        if (this.Single)
        {
            return true;
        }

        if (this.DoubleLong)
        {
            return true;
        }

        if (this.DoubleShort)
        {
            return true;
        }

        if (this.Booklet)
        {
            return true;
        }

        if (this.TwoUp)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Holds the same five names, in the same order, as the lookup keys below: Single, DoubleLong,
    /// DoubleShort, Booklet, TwoUp.
    /// </summary>
    public static string[] PrintTypeNames = new string[] {
        SingleName,
        DoubleLongName,
        DoubleShortName,
        BookletName,
        TwoUpName
    };

    /// <summary>
    /// Builds a new dictionary on every read from the current static name fields, so changes made
    /// to a returned dictionary are not kept.
    /// </summary>
    public static Dictionary<string, PrintType> PrintTypeLookUp
    {
        get
        {
            return new Dictionary<string, PrintType> {
            { SingleName, PrintType.SingleSided },
            { DoubleLongName, PrintType.DoubleSidedLongEdge },
            { DoubleShortName, PrintType.DoubleSidedShortEdge },
            { BookletName, PrintType.Booklet },
            { TwoUpName, PrintType.TwoUp }
        };
        }
    }

    private bool _single;
    private bool _doubleLong;
    private bool _doubleShort;
    private bool _twoUp;
    private bool _booklet;
}
