/*
 * Holds one selectable library database entry and orders entries by database kind, so sorting a
 * list of them follows the order of the kind's underlying values.
 */
using System;
using rallezo.Services.Integrations;

namespace rallezo.ViewModels;

public class LibraryDatabaseSelectionViewModel : IComparable<LibraryDatabaseSelectionViewModel>
{
    public LibraryDatabaseSelectionViewModel(LibraryDatabaseType libraryDatabaseType, string databaseName, string databaseLogoResourceLink)
    {
        this.LibraryDatabaseType = libraryDatabaseType;
        this.DatabaseName = databaseName;
        this.DatabaseLogoResourceLink = databaseLogoResourceLink;
    }

    public LibraryDatabaseType LibraryDatabaseType { get; set; }

    public string DatabaseName { get; set; }

    public string DatabaseLogoResourceLink { get; set; }

    public int CompareTo(LibraryDatabaseSelectionViewModel other)
    {
        // A null argument makes this entry sort before it.
        if (other == null)
        {
            return -1;
        }

        // Only the kind is compared, so two entries of the same kind compare equal even if their
        // names differ.
        return this.LibraryDatabaseType.CompareTo(other.LibraryDatabaseType);
    }

}
