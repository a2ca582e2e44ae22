/*
 * Holds one reusable filename part: the token it stands for, the text shown to the user, its place
 * in the display order, and whether it is punctuation, all with change notifications. Clone goes
 * through a private copy constructor that gives the copy a new Id while keeping the text, token,
 * flag and index.
 */
using ReactiveUI;
using System;

namespace rallezo.Services.FileNaming.Models;

[Serializable]
public class FileNameComponentModel : ReactiveObject, IFileNameComponent, ICloneable
{
    #region Backing Fields
    /// <summary>
    /// Stays Guid.Empty for instances made by either public constructor until Id is assigned, and
    /// only clones get a generated Id here.
    /// </summary>
    private Guid _id;
    private string _token;
    private string _displayText;
    /// <summary>
    /// Defaults to 0 from the public constructors, and only the copy constructor carries an
    /// existing index over.
    /// </summary>
    private int _displayIndex;
    private bool _isPunctuation;
    #endregion

    #region Constructors

    // Instantiate with display string and common use case - the file naming token.
    public FileNameComponentModel(string displayText, string token, bool isPunctuation = false)
    {
        _displayText = displayText;
        _token = token;
        _isPunctuation = isPunctuation;
    }

    // Empty constructor
    public FileNameComponentModel()
    {
    }

    // Copy constructor.
    private FileNameComponentModel(FileNameComponentModel fileNameComponentModel)
    {
        // For copies, applications pass rule to Apply. 
        // Ensure an Id is generated here to differentiate table rows in EF Core.
        _id = Guid.NewGuid();

        _displayText = fileNameComponentModel.DisplayText;
        _token = fileNameComponentModel.Token;
        _isPunctuation = fileNameComponentModel.IsPunctuation;
        _displayIndex = fileNameComponentModel.DisplayIndex;
    }

    #endregion

    #region Properties

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public string Token
    {
        get => _token;
        set => this.RaiseAndSetIfChanged(ref _token, value);
    }

    public string DisplayText
    {
        get => _displayText;
        set => this.RaiseAndSetIfChanged(ref _displayText, value);
    }

    public int DisplayIndex
    {
        get => _displayIndex;
        set => this.RaiseAndSetIfChanged(ref _displayIndex, value);
    }

    public bool IsPunctuation
    {
        get => _isPunctuation;
        set => this.RaiseAndSetIfChanged(ref _isPunctuation, value);
    }
    #endregion

    /// <summary>
    /// Returns object to satisfy ICloneable, so callers cast the result back to
    /// FileNameComponentModel.
    /// </summary>
    public object Clone() => new FileNameComponentModel(this);
}
