using System;
using System.Collections.Generic;

namespace rallezo.Services.Export;

/// <summary>
/// How an export resolves a file-name collision with an existing file.
/// </summary>
public enum ExportExistingFile
{
    /// <summary>Ask what to do.</summary>
    ExportExistingAsk,

    /// <summary>Leave the existing file untouched.</summary>
    ExportExistingSkip,

    /// <summary>Replace the existing file.</summary>
    ExportExistingOverwrite
}

/// <summary>Parameters for a single export run.</summary>
/// <param name="Folder">The destination folder.</param>
/// <param name="IfExists">How to handle a collision with an existing file.</param>
/// <param name="OpenPassword">Optional password needed to open the output.</param>
/// <param name="Restrict">Whether the output is restricted by permissions.</param>
/// <param name="Permissions">The permissions the output carries when restricted.</param>
/// <param name="OwnerPassword">Optional owner password authorizing the permissions.</param>
/// <param name="OlderReaders">Whether the output should suit older readers.</param>
public sealed record ExportOptions(
    string Folder,
    ExportExistingFile IfExists = ExportExistingFile.ExportExistingAsk,
    string? OpenPassword = null,
    bool Restrict = false,
    ExportPermissions? Permissions = null,
    string? OwnerPassword = null,
    bool OlderReaders = false)
{
    /// <summary>Whether the output carries any form of protection.</summary>
    public bool IsProtected => !string.IsNullOrEmpty(OpenPassword) || Restrict;
}

/// <summary>The outcome of an export run.</summary>
/// <param name="Exported">File names written out.</param>
/// <param name="Skipped">File names left untouched.</param>
/// <param name="Failed">Files that could not be written.</param>
public sealed record ExportResult(
    IReadOnlyList<string> Exported,
    IReadOnlyList<string> Skipped,
    IReadOnlyList<ExportFailure> Failed);

/// <summary>A file that could not be exported.</summary>
/// <param name="FileName">The destination file name that failed.</param>
/// <param name="Error">What went wrong.</param>
public sealed record ExportFailure(string FileName, Exception Error);
