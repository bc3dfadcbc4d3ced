/*
 * Groups File, FileName and FileType strings to describe one file.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR
{
    public class FilesDTO
    {
        public string File { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
    }
}
