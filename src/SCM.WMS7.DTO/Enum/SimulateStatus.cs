/*
 * Skiped is 0, NotInSimulated 1, Error 2 and Succeed 3; Skiped is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SimulateStatus
    {
        Skiped,
        NotInSimulated,
        Error,
        Succeed,
    }
}
