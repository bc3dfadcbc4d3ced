/*
 * Declares an empty class with no members or behaviour.
 */
namespace SCM.WMS7.DTO.Customization.LF
{
    public class LFSynDataDetailHttpService
    {
    }
}
