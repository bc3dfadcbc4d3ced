/*
 * Declares a Y/N enum in which Y is zero and N is one.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum YORN
    {
        Y,
        N,
    }
}
