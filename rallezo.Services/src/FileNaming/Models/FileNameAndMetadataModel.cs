/*
 * Pairs one filename string with its metadata model and raises change notifications when either is
 * replaced. Metadata starts as a fresh model rather than null.
 */
using ReactiveUI;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.FileNaming.Models;

public class FileNameAndMetadataModel : ReactiveObject
{
    private string _fileName = "";
    private FileMetadataModel _metadata = new();

    public string FileName
    {
        get => _fileName;
        set => this.RaiseAndSetIfChanged(ref _fileName, value);
    }

    public FileMetadataModel Metadata 
    {
        get => _metadata;
        set => this.RaiseAndSetIfChanged(ref _metadata, value);
    }
}
