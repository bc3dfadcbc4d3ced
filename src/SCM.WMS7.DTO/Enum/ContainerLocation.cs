/*
 * Declares a two-member enum; 平库补货任务 is 0 and AllowReceive is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ContainerLocation
    {
        平库补货任务,
        AllowReceive,
    }
}
