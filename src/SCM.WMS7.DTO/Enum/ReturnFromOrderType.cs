/*
 * Four types numbered 0 to 3; RePurchasePart is 0 and ReProcess is 3.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReturnFromOrderType
    {
        RePurchasePart,
        RePurchase,
        ReProcessPart,
        ReProcess,
    }
}
