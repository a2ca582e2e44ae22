/*
 * Describes one library database choice: its type, its display name and a resource URI for its
 * logo, which is loaded as a bitmap each time DatabaseLogo is read. Instances are ordered by their
 * LibraryDatabaseType value.
 */
using Avalonia.Media.Imaging;
using rallezo.Services.Integrations;
using rallezo.Utilities;
using System;

namespace rallezo.ViewModels
{
    public class LibraryDatabaseSelectionViewModel : IComparable<LibraryDatabaseSelectionViewModel>
    {
        public LibraryDatabaseSelectionViewModel(LibraryDatabaseType libraryDatabaseType,
            string databaseName,
            string databaseLogoResourceLink)
        {
            LibraryDatabaseType = libraryDatabaseType;
            DatabaseName = databaseName;
            DatabaseLogoResourceLink = databaseLogoResourceLink;
        }

        public LibraryDatabaseType LibraryDatabaseType { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseLogoResourceLink { get; set; }

        public Bitmap DatabaseLogo
        {
            get
            {
                // A null or blank link gives no logo instead of an exception from the Uri
                // constructor.
                if (string.IsNullOrWhiteSpace(DatabaseLogoResourceLink))
                {
                    return null;
                }

                // The logo is loaded again on every read, because nothing is cached.
                return ImageHelper.LoadFromResource(new Uri(DatabaseLogoResourceLink));
            }
        }

        public int CompareTo(LibraryDatabaseSelectionViewModel? other)
        {
            if (other == null)
            {
                // Returning -1 sorts this instance before a null comparand.
                return -1;
            }

            return LibraryDatabaseType.CompareTo(other.LibraryDatabaseType);
        }
    }
}
