/*
 * Holds one localized section name with its culture code and its default and plural flags, each
 * raising a change notification when set. SectionModel.GetName matches Culture against a
 * two-letter language name and checks IsDefault.
 */
using ReactiveUI;
using System;

namespace rallezo.Services.InstrumentsAndSections.Models
{
  public class SectionNameModel : ReactiveObject
  {
    private string _name;

    /// <summary>
    /// Fields are assigned directly, so no change notifications fire while the object is being
    /// built.
    /// </summary>
    public SectionNameModel(Guid id, string name, string culture, bool isDefault, bool isPlural)
    {
      this._id = id;
      this._name = name;
      this._culture = culture;
      this._isDefault = isDefault;
      this._isPlural = isPlural;
    }

    public string Name
    {
      get { return _name; }
      set { this.RaiseAndSetIfChanged(ref _name, value); }
    }


    private string _culture;

    public string Culture
    {
      get { return _culture; }
      set { this.RaiseAndSetIfChanged(ref _culture, value); }
    }


    private bool _isDefault;

    public bool IsDefault
    {
      get { return _isDefault; }
      set { this.RaiseAndSetIfChanged(ref _isDefault, value); }
    }


    private bool _isPlural;

    public bool IsPlural
    {
      get { return _isPlural; }
      set { this.RaiseAndSetIfChanged(ref _isPlural, value); }
    }

    public Guid Id
    {
      get { return _id; }
      set { this.RaiseAndSetIfChanged(ref _id, value); }
    }

    private Guid _id;
  }
}
