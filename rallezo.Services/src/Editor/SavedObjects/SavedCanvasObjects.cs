/*
 * Persists editor canvas objects inside a PDF in two halves. Each object's id is written as a
 * page-object tag, which PdfiumLight reads and removes page by page. The models themselves are
 * serialized to JSON, zlib-compressed and stored through PDFsharp as a stream under a catalog key.
 * Both Serialize and Deserialize pass the store through WithoutFolders, so only bare file names
 * survive. Updated merges the previous store with newly drawn objects and keeps only the ids that
 * ReadTags still finds on pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using PdfiumLight;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace rallezo.Services.Editor.SavedObjects;

/// Editor objects saved back into the PDF.
///
/// Two halves: the objects' ids as page object tags, and the models
/// themselves as a compressed blob in a catalog dictionary.
public static class SavedCanvasObjects
{
    public const string CatalogKey = "/RallezoCanvasObjects";

    /// <summary>
    /// Deserialize accepts a payload only when its Version is at or below this value; any store
    /// with a higher Version reads as null.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; FromTag parses only this exact format,
    /// so ReadTags skips any other page tag.
    /// </summary>
    public static string Tag(Guid id) => id.ToString("N");

    public static Guid? FromTag(string tag) =>
        Guid.TryParseExact(tag, "N", out var id) ? id : (Guid?)null;

    public static byte[] Serialize(Store store)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZLibStream(stream, CompressionLevel.Optimal))
        {
            // The store is serialized from a deep copy because WithoutFolders mutates its argument
            // in place, and passing the original would strip folders from the live models.
            var copy = new Store
            {
                Version = store.Version,
                SavedAs = store.SavedAs,
                Objects = store.Objects.Select(Copy).ToList()
            };

            // Serialization has to finish inside this block, so that disposing the ZLibStream
            // writes its final compressed data before ToArray reads the buffer.
            System.Text.Json.JsonSerializer.Serialize(zip, WithoutFolders(copy));
        }

        return stream.ToArray();
    }

    public static Store? Deserialize(byte[] data)
    {
        try
        {
            using var zip = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            var store = System.Text.Json.JsonSerializer.Deserialize<Store>(zip);
            // An accepted store is stripped of folders as well, so a payload written with full
            // paths never surfaces them.
            return store is not null && store.Version <= FormatVersion
                ? WithoutFolders(store)
                : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        {
            // Corrupt compressed data or malformed JSON counts as having no payload instead of
            // throwing.
            return null;
        }
    }

    public static Store? Read(IFile file)
    {
        try
        {
            using var document = FileAccessRetry.Execute(() => PdfReader.Open(file.FullFileName, file.Password, PdfDocumentOpenMode.Import));
            return Read(document);
        }
        catch (Exception e)
            when (e is PdfReaderException or InvalidOperationException or IOException
                      || PdfSharpErrors.IsDamaged(e))
        {
            return null;
        }
    }

    /// Null when the document holds no payload or Deserialize rejects it.
    public static Store? Read(PdfDocument document)
    {
        // The result is null when the key is absent or its value is not a dictionary; a dictionary
        // without a stream also yields null.
        var dict = document.Internals.Catalog.Elements.GetDictionary(CatalogKey);
        var data = dict?.Stream?.Value;
        return data is null ? null : Deserialize(data);
    }

    /// False when the file is protected or would not take it.
    public static bool Write(IFile file, Store store)
    {
        if (file.IsProtected)
        {
            return false;
        }

        try
        {
            using var document = FileAccessRetry.Execute(() => PdfReader.Open(file.FullFileName, file.Password));
            Write(document, store);

            // The save goes to a temporary file first, and the original is replaced only after
            // that write has returned.
            PdfSharpVersion.RaiseToMinimum(document);

            var temp = FileAccessRetry.TempPathFor(file.FullFileName);
            FileAccessRetry.WriteTempFile(temp, stream => document.Save(stream, false));
            FileAccessRetry.ReplaceFile(temp, file.FullFileName);
            return true;
        }
        catch (Exception e)
            when (e is PdfReaderException or InvalidOperationException or IOException
                      or UnauthorizedAccessException
                      || PdfSharpErrors.IsDamaged(e))
        {
            return false;
        }
    }

    /// Removes the payload when the store has no objects.
    public static void Write(PdfDocument document, Store store)
    {
        // With no objects, the catalog key is dropped so Read returns null afterwards.
        if (store.Objects.Count == 0)
        {
            document.Internals.Catalog.Elements.Remove(CatalogKey);
            return;
        }

        var dict = new PdfDictionary(document);
        dict.CreateStream(Serialize(store));
        // Serialize has already compressed the bytes; this entry marks the stream as Flate data
        // for PDF readers.
        dict.Elements.SetName("/Filter", "/FlateDecode");

        document.Internals.AddObject(dict);
        // Each call adds a fresh stream object and repoints the catalog key at it.
        document.Internals.Catalog.Elements[CatalogKey] = dict.Reference;
    }

    /// Tags read as ids, each with the pages it was found on.
    public static IReadOnlyDictionary<Guid, IReadOnlySet<int>> ReadTags(IFile file)
    {
        using var stream = FileAccessRetry.OpenRead(file.FullFileName);
        using var document = new PdfiumLight.PdfDocument(stream, file.Password);
        return ReadTags(document);
    }

    public static IReadOnlyDictionary<Guid, IReadOnlySet<int>> ReadTags(PdfiumLight.PdfDocument document)
    {
        var pages = new Dictionary<Guid, IReadOnlySet<int>>();

        // Page numbers here are zero-based, so the sets hold indexes starting at 0.
        for (var number = 0; number < document.PageCount(); number++)
        {
            using var page = document.GetPage(number);
            foreach (var tag in page.GetObjectTags())
            {
                if (FromTag(tag) is not { } id)
                {
                    continue;
                }

                if (!pages.TryGetValue(id, out var set))
                {
                    // A SortedSet returns each id's pages in ascending order and collapses
                    // repeats. For example, an id tagged twice on page 2 and once on page 0 gives
                    // {0, 2}. The cast below holds because every set in this map is created here.
                    pages[id] = set = new SortedSet<int>();
                }

                ((SortedSet<int>)set).Add(number);
            }
        }

        return pages;
    }

    public static void RemoveTagged(PdfiumLight.PdfDocument document, IReadOnlySet<Guid> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }

        // Ids are converted once to the same "N" strings that Tag writes, so they compare equal to
        // the page tags.
        var tags = ids.Select(Tag).ToHashSet();
        for (var number = 0; number < document.PageCount(); number++)
        {
            using var page = document.GetPage(number);
            page.RemoveTaggedObjects(tags);
        }
    }

    /// What one committed edit does to the saved store: the previous
    /// objects that were neither replaced nor drawn again, then the drawn
    /// ones, keeping only those whose ids are tagged.
    public static Store Updated(
        Store? previous,
        IReadOnlySet<Guid> replaced,
        IReadOnlyCollection<CanvasObjectModel> drawn,
        IReadOnlySet<Guid> tagged,
        string savedAs)
    {
        // Example: previous holds A, B and C, replaced is {A}, drawn is B' and D, and tagged is
        // {B, C}. Then kept is just C, because B is redrawn. The concatenation gives C, B' and D,
        // and the tag filter leaves C and B'. Version takes its default of FormatVersion.
        var drawnIds = drawn.Select(o => o.Id).ToHashSet();
        var kept = (previous?.Objects ?? [])
            .Where(o => !replaced.Contains(o.Id) && !drawnIds.Contains(o.Id));

        return new Store
        {
            SavedAs = savedAs,
            Objects = kept.Concat(drawn).Where(o => tagged.Contains(o.Id)).ToList()
        };
    }

    // A deep copy, so serializing one must neither corrupt nor mutate
    // the live model.
    public static CanvasObjectModel Copy(CanvasObjectModel model) =>
        System.Text.Json.JsonSerializer.Deserialize<CanvasObjectModel>(
            System.Text.Json.JsonSerializer.Serialize(model))!;

    public static string ToJson(CanvasObjectModel model) =>
        System.Text.Json.JsonSerializer.Serialize(model);

    /// The bare name regardless of separator.
    public static string FileName(string path) =>
        path.Substring(path.LastIndexOfAny(['\\', '/']) + 1);

    /// <summary>
    /// If either argument is null the result is false; otherwise the names compare without folders
    /// and without regard to case.
    /// </summary>
    public static bool SameName(string a, string b) =>
        a is not null && b is not null && string.Equals(FileName(a), FileName(b), StringComparison.OrdinalIgnoreCase);

    private static Store WithoutFolders(Store store)
    {
        // A null SavedAs becomes an empty string.
        store.SavedAs = FileName(store.SavedAs ?? "");
        foreach (var obj in store.Objects)
        {
            // The specified full name is cleared entirely, not reduced to a bare name.
            obj.SpecifiedFullFileName = "";
            if (obj is PageNumbersCanvasObjectModel pageNumbers)
            {
                // Sections whose FullFileName is null are left null.
                foreach (var section in pageNumbers.Sections.Where(s => s.FullFileName is not null))
                {
                    section.FullFileName = FileName(section.FullFileName!);
                }
            }
            else if (obj is ImageCanvasObjectModel image)
            {
                image.ImageFileName = FileName(image.ImageFileName ?? "");
            }
        }

        return store;
    }

    public sealed record Drawn(IReadOnlySet<Guid> Ids, bool Kept);

    /// SavedAs holds the document name only, no folder.
    public sealed class Store
    {
        /// <summary>
        /// New stores default to the current FormatVersion, which is what Updated relies on.
        /// </summary>
        public int Version { get; set; } = FormatVersion;

        public string SavedAs { get; set; } = "";

        public List<CanvasObjectModel> Objects { get; set; } = new();
    }
}
