/*
 * Declares a Y/N symbol enum in which Y is zero and N is one.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum Symbol
    {
        Y,
        N,
    }
}
