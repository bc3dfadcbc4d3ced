/*
 * Shipped is 0, so a status that was never set reads as Shipped; ReturnedToLposition is 8.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ContainerLoadStatus
    {
        Shipped,
        Reserve,
        WaitingForCheck,
        Occupy,
        Rectackling,
        PartUploaded,
        播种中,
        初始,
        ReturnedToLposition,
    }
}
