/*
 * Pairs a file name with its metadata in one bindable ReactiveUI object; both start non-null (the
 * name empty, the metadata a new FileMetadataModel), and each setter raises change notification
 * only when the value changes.
 */
using rallezo.Services.Metadata.Models;
using ReactiveUI;


namespace rallezo.Services.FileNaming.Models
{
    public class FileNameAndMetadataModel : ReactiveObject
    {
        public FileNameAndMetadataModel()
        {

        }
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

        string _fileName = "";
        FileMetadataModel _metadata = new();
    }
}
