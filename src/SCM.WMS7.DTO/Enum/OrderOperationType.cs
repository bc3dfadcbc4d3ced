/*
 * Allocate is 0 and ALLOCATE is 2; they are separate values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OrderOperationType
    {
        Allocate,
        WEIGHED,
        ALLOCATE,
        Add,
        Edit,
    }
}
