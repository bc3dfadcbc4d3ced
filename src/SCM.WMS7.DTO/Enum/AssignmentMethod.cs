/*
 * An empty struct that holds no data, so every value of it equals its default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public struct AssignmentMethod
    {
    }
}
