/*
 * Declares an empty options class with no settings defined.
 */
namespace SCM.WMS7.DTO.Customization.LF.Backup
{
    public class BackupOptions
    {
    }
}
