/*
 * Reads and writes named values in a PDF's document-information dictionary through PdfSharp,
 * storing each under a PDF name formed by prefixing the key with a slash. Strings, ints, doubles
 * and bools use the dictionary's native types, enums are stored as integers, and any other type is
 * stored as a JSON string, so the private read and write helpers must agree on each mapping. Whole
 * FileMetadataModel objects are read and written as a fixed list of "rallezo:" keys. Write and
 * delete failures are logged and recorded with DetailsNotSavedOperation, with writes returning
 * false, while read failures are logged and rethrown. Saves to a file's own path go through
 * FileAccessRetry's temporary-file replacement.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata.Models;
using PdfSharp.Pdf.IO;
using rallezo.Services.Helpers;
using System.Text.Json;


namespace rallezo.Services.Metadata;


public class MetadataService: IMetadataService
{
    private readonly ILogger<IMetadataService> _logger;

    public MetadataService(ILogger<IMetadataService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns default(T) when the key is missing: null for string or int?, and 0 for int. The PDF
    /// type check throws before the try block, so that error is not logged here.
    /// </summary>
    public T ReadMetadataProperty<T>(IFile file, string key)
    {
        if (file is not PDFFileModel)
        {
            // currently only support pdf files, because of the format
            throw new ArgumentServiceException("FileMustBePdf", [nameof(file)]);
        }
        try
        {
            using (PdfSharp.Pdf.PdfDocument document = PdfReader.Open(file.FullFileName))
            {
                T result = ReadMetadataProperty<T>(document, key);
                document.Close();
                return result;
            }
        }
        catch (Exception ex)
        {
            // Rethrows with the original stack, so callers still see the PdfSharp or conversion
            // exception.
            _logger.LogError(ex, "Failed to load the metadata {1} of type {2} from the file", key, typeof(T).FullName);
            throw;
        }
    }

    private T ReadMetadataProperty<T>(PdfSharp.Pdf.PdfDocument document, string key)
    {
        PdfSharp.Pdf.PdfDictionary.DictionaryElements elements = document.Info.Elements;
        if (!elements.ContainsKey("/" + key))
        {
            return default;
        }
        // Unwraps Nullable, so int? is dispatched as Int32 and a nullable enum as its enum type;
        // string and arrays pass through unchanged.
        Type typeToFind = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        T result;
        if (typeToFind.IsEnum)
        {
            // Enums are read back as integers, matching the write side: a stored 2 becomes the
            // member whose value is 2. Enum.ToObject also accepts values that no member defines.
            int intValue = elements.GetInteger("/" + key);
            result = (T)Enum.ToObject(typeToFind, intValue);
        }
        else
        {
            // Dispatch is by the unwrapped type's simple name. Any other type, including Guid and
            // arrays, is read as a string and parsed as JSON; a Guid written by the write helper
            // is a quoted JSON string and deserializes back into Guid?.
            result = typeToFind.Name switch
            {
                "String" => ChangeType<T>(elements.GetString("/" + key)),
                "Int32" => ChangeType<T>(elements.GetInteger("/" + key)),
                "Double" => ChangeType<T>(elements.GetReal("/" + key)),
                "Boolean" => ChangeType<T>(elements.GetBoolean("/" + key)),
                _ => JsonSerializer.Deserialize<T>(elements.GetString("/" + key)),
            };
        }

        return result;

    }

    // used to handle generic types and nullable fields
    public static T ChangeType<T>(object value)
    {
        // Example: with T = int? and value 5, t is unwrapped to Int32, Convert.ChangeType returns
        // a boxed int, and the cast yields int? 5. For a nullable T, a null value returns null
        // before any conversion.
        var t = typeof(T);
        // Handle Nullable<T>
        if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
        {
            if (value == null)
            {
                return default;
            }
            t = Nullable.GetUnderlyingType(t) ?? typeof(T);
        }

        return (T)Convert.ChangeType(value, t);
    }

    /// <summary>
    /// Enum.ToObject does not check that the value is defined, so any int converts.
    /// </summary>
    public T GetEnumFromInt<T>(int value) where T : Enum
    {
        return (T)Enum.ToObject(typeof(T), value);
    }


    /// <summary>
    /// Writes into the file's own path, which Save replaces through a temporary file.
    /// </summary>
    public bool WriteMetadataProperty<T>(IFile file, string key, T value) =>
        WriteMetadataPropertyInto(file, file.FullFileName, key, value);

    /// <summary>
    /// Like WriteMetadataProperty, but opens and saves the PDF at <paramref name="path"/>.
    /// </summary>
    public bool WriteMetadataPropertyInto<T>(IFile file, string path, string key, T value)
    {
        if (file is not PDFFileModel)
        {
            // currently only support pdf files, because of the format
            throw new ArgumentServiceException("FileMustBePdf", [nameof(file)]);
        }
        try
        {
            // The document is located only by path. The file argument serves the PDF type check,
            // Save's in-place test and the failure record.
            var document = PdfReader.Open(path);
            WriteMetadataProperty<T>(document, key, value);
            // Save must run before Close so the change reaches disk; it picks direct or
            // temporary-file writing by comparing path with file.FullFileName.
            Save(document, file, path);
            document.Close();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to save changes to the metadata {key} of type {typeof(T).FullName} to the file");
            DetailsNotSavedOperation.Add(file, ex);
            return false;
        }
    }

    /// <summary>
    /// A file's own path is replaced through a temporary file, as every other write of the file is,
    /// so the open history step keeps the version it replaces; any other path (a temporary file
    /// being written) is saved over directly.
    /// </summary>
    private static void Save(PdfSharp.Pdf.PdfDocument document, IFile file, string path)
    {
        // The comparison ignores case, so a path that differs from FullFileName only in letter
        // case is still treated as the file's own path.
        if (!string.Equals(path, file.FullFileName, StringComparison.OrdinalIgnoreCase))
        {
            document.Save(path);
            return;
        }
        var temp = FileAccessRetry.TempPathFor(path);
        // ReplaceFile runs only after WriteTempFile returns, so the target path is handed the new
        // content only once the whole document has been written to the temporary path.
        FileAccessRetry.WriteTempFile(temp, stream => document.Save(stream));
        FileAccessRetry.ReplaceFile(temp, path);
    }

    private void WriteMetadataProperty<T>(PdfSharp.Pdf.PdfDocument document, string key, T value)
    {
        PdfSharp.Pdf.PdfDictionary.DictionaryElements elements = document.Info.Elements;
        Type realType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // A null value writes nothing, so an existing entry under that key keeps its earlier
        // value. In this class, DeleteMetadataProperty is the only way to remove an entry.
        if (value is null)
        {
        }
        else if (value is string)
        {
            elements.SetString("/" + key, Convert.ToString(value));
        }
        else if (value is int || realType.IsEnum)
        {
            // Ints and enums share the integer slot: Convert.ToInt32 on an enum yields its
            // underlying number, which ReadMetadataProperty turns back into the enum through
            // Enum.ToObject.
            elements.SetInteger("/" + key, Convert.ToInt32(value));
        }
        else if (value is double)
        {
            elements.SetReal("/" + key, Convert.ToDouble(value));
        }
        else if (value is bool)
        {
            elements.SetBoolean("/" + key, Convert.ToBoolean(value));
        }
        else
        {
            // Everything else becomes JSON text: a Guid becomes a quoted string and a
            // FoldOutPageModel[] becomes a JSON array, and both are decoded by
            // JsonSerializer.Deserialize on read.
            elements.SetString("/" + key, JsonSerializer.Serialize(value));
        }
    }

    /// <summary>
    /// Failures are logged and, as the writes' are, recorded for the current DetailsNotSavedOperation
    /// rather than rethrown.
    /// </summary>
    public void DeleteMetadataProperty(IFile file, string key)
    {
        if (file is not PDFFileModel)
        {
            // currently only support pdf files, because of the format
            throw new ArgumentServiceException("FileMustBePdf", [nameof(file)]);
        }
        try
        {
            PdfSharp.Pdf.PdfDocument document = PdfReader.Open(file.FullFileName);
            PdfSharp.Pdf.PdfDictionary.DictionaryElements elements = document.Info.Elements;
            // A missing key is not an error. The file is still saved through the temporary-file
            // path even when nothing changed.
            if (elements.ContainsKey("/" + key))
            {
                elements.Remove("/" + key);
            }
            Save(document, file, file.FullFileName);
            document.Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove the metadata with " + key + " from the file");
            DetailsNotSavedOperation.Add(file, ex);
        }
    }

    /// <summary>
    /// Every key uses the "rallezo:" prefix; these names must match those in
    /// WriteMetadataProperties exactly or values are lost on a round trip.
    /// </summary>
    public FileMetadataModel ReadMetadataProperties(IFile file)
    {
        if (file is not PDFFileModel)
        {
            // currently only support pdf files, because of the format
            throw new ArgumentServiceException("FileMustBePdf", [nameof(file)]);
        }
        try
        {
            // A protected file is read with the password it was opened with.
            using var document = PdfReader.Open(file.FullFileName, file.Password, PdfDocumentOpenMode.ReadOnly);
            // Each property maps to one key. A missing key gives null through default(T), since
            // every type read here is nullable; FoldOutPages instead falls back to an empty array
            // below.
            var metadataModel = new FileMetadataModel
            {
                ComposerFirstName = ReadMetadataProperty<string?>(document, "rallezo:composer_first_name"),
                ComposerLastName = ReadMetadataProperty<string?>(document, "rallezo:composer_last_name"),
                ArrangerFirstName = ReadMetadataProperty<string?>(document, "rallezo:arranger_first_name"),
                ArrangerLastName = ReadMetadataProperty<string?>(document, "rallezo:arranger_last_name"),
                OrchestratorFirstName = ReadMetadataProperty<string?>(document, "rallezo:orchestrator_first_name"),
                OrchestratorLastName = ReadMetadataProperty<string?>(document, "rallezo:orchestrator_last_name"),
                Title = ReadMetadataProperty<string?>(document, "rallezo:title"),
                Edition = ReadMetadataProperty<string?>(document, "rallezo:edition"),
                PartInstruments = ReadMetadataProperty<string?>(document, "rallezo:part_instruments"),
                PartAbbreviations = ReadMetadataProperty<string?>(document, "rallezo:part_abbreviations"),
                SectionWithinOrchestraIndex = ReadMetadataProperty<int?>(document, "rallezo:section_within_orchestra_index"),
                PlayerWithinOrchestraIndex = ReadMetadataProperty<int?>(document, "rallezo:player_within_orchestra_index"),
                PlayerWithinSectionIndex = ReadMetadataProperty<int?>(document, "rallezo:player_within_section_index"),
                DanielsPartAbbreviations = ReadMetadataProperty<string?>(document, "rallezo:daniels_part_abbreviations"),
                SectionId = ReadMetadataProperty<Guid?>(document, "rallezo:section_id"),
            };
            // Read as JSON text, because array types fall through to the Deserialize branch.
            metadataModel.FoldOutPages = ReadMetadataProperty<FoldOutPageModel[]>(document, "rallezo:foldouts") ?? Array.Empty<FoldOutPageModel>();
            metadataModel.NumberOfCopies = ReadMetadataProperty<int?>(document, "rallezo:num_copies");
            metadataModel.PageRange = ReadMetadataProperty<string?>(document, "rallezo:page_range");
            metadataModel.PrintType = ReadMetadataProperty<PrintType?>(document, "rallezo:print_type");
            metadataModel.PaperWidthMM = ReadMetadataProperty<double?>(document, "rallezo:paper_width_mm");
            metadataModel.PaperHeightMM = ReadMetadataProperty<double?>(document, "rallezo:paper_height_mm");
            metadataModel.AddDeskNumbers  = ReadMetadataProperty<bool?>(document, "rallezo:add_desk_numbers");
            metadataModel.DeskNumberPrefix = ReadMetadataProperty<string?>(document, "rallezo:desk_number_prefix");
            metadataModel.WorkNumber = ReadMetadataProperty<string?>(document, "rallezo:work_number");
            metadataModel.Season = ReadMetadataProperty<string?>(document, "rallezo:season");
            metadataModel.Series = ReadMetadataProperty<string?>(document, "rallezo:series");
            document.Close();
            return metadataModel;
        } catch (Exception ex)
        {
            // Unlike the write methods, reads rethrow, so callers must handle a missing or
            // unreadable file themselves.
            _logger.LogError(ex, "Failed to load the metadata from the file");
            throw;
        }
    }

    /// <summary>
    /// Throws for a null model or file before any I/O. Every key written here must match its
    /// spelling in ReadMetadataProperties.
    /// </summary>
    public bool WriteMetadataProperties(FileMetadataModel metadataModel, IFile file)
    {
        if (metadataModel == null || file == null)
        {
            throw new ArgumentNullServiceException("The metadataModel and file arguments must not be null.");
        }

        try
        {
            // All properties are applied to one in-memory document and saved once, so an exception
            // before Save means this call has written nothing to disk.
            var document = PdfReader.Open(file.FullFileName);

            WriteMetadataProperty<string?>(document, "rallezo:composer_first_name", metadataModel.ComposerFirstName);
            WriteMetadataProperty<string?>(document, "rallezo:composer_last_name", metadataModel.ComposerLastName);
            WriteMetadataProperty<string?>(document, "rallezo:arranger_first_name", metadataModel.ArrangerFirstName);
            WriteMetadataProperty<string?>(document, "rallezo:arranger_last_name", metadataModel.ArrangerLastName);
            WriteMetadataProperty<string?>(document, "rallezo:orchestrator_first_name", metadataModel.OrchestratorFirstName);
            WriteMetadataProperty<string?>(document, "rallezo:orchestrator_last_name", metadataModel.OrchestratorLastName);
            WriteMetadataProperty<string?>(document, "rallezo:title", metadataModel.Title);
            WriteMetadataProperty<string?>(document, "rallezo:edition", metadataModel.Edition);
            WriteMetadataProperty<string?>(document, "rallezo:part_instruments", metadataModel.PartInstruments);
            WriteMetadataProperty<string?>(document, "rallezo:part_abbreviations", metadataModel.PartAbbreviations);
            WriteMetadataProperty<int?>(document, "rallezo:section_within_orchestra_index", metadataModel.SectionWithinOrchestraIndex);
            WriteMetadataProperty<int?>(document, "rallezo:player_within_orchestra_index", metadataModel.PlayerWithinOrchestraIndex);
            WriteMetadataProperty<int?>(document, "rallezo:player_within_section_index", metadataModel.PlayerWithinSectionIndex);
            WriteMetadataProperty<string?>(document, "rallezo:daniels_part_abbreviations", metadataModel.DanielsPartAbbreviations);
            WriteMetadataProperty<Guid?>(document, "rallezo:section_id", metadataModel.SectionId);
            // Written as JSON; ReadMetadataProperties turns an absent entry into an empty array.
            WriteMetadataProperty<FoldOutPageModel[]>(document, "rallezo:foldouts", metadataModel.FoldOutPages);
            WriteMetadataProperty<int?>(document, "rallezo:num_copies", metadataModel.NumberOfCopies);
            WriteMetadataProperty<string?>(document, "rallezo:page_range", metadataModel.PageRange);
            WriteMetadataProperty<PrintType?>(document, "rallezo:print_type", metadataModel.PrintType);
            WriteMetadataProperty<double?>(document, "rallezo:paper_width_mm", metadataModel.PaperWidthMM);
            WriteMetadataProperty<double?>(document, "rallezo:paper_height_mm", metadataModel.PaperHeightMM);
            WriteMetadataProperty<bool?>(document, "rallezo:add_desk_numbers", metadataModel.AddDeskNumbers);
            WriteMetadataProperty<string?>(document, "rallezo:desk_number_prefix", metadataModel.DeskNumberPrefix);
            WriteMetadataProperty<string?>(document, "rallezo:work_number", metadataModel.WorkNumber);
            WriteMetadataProperty<string?>(document, "rallezo:season", metadataModel.Season);
            WriteMetadataProperty<string?>(document, "rallezo:series", metadataModel.Series);


            Save(document, file, file.FullFileName);
            document.Close();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save changes to the metadata to the file");
            // Recorded with DetailsNotSavedOperation like the single-property writes, and false
            // tells the caller the changes were not saved.
            DetailsNotSavedOperation.Add(file, ex);
            return false;
        }
    }
}
