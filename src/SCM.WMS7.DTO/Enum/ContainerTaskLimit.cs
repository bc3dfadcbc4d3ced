/*
 * Five limit kinds numbered 0 to 4 by position, so reordering them changes their numbers.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ContainerTaskLimit
    {
        重量限制,
        体积限制,
        种类数,
        重量,
        体积,
    }
}
