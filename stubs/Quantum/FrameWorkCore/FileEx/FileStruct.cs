// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx), which can't be had: one entry of an FTP directory listing.
namespace Quantum.FrameWorkCore.FileEx
{
    public class FileStruct
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }
}
