/*
 * Holds the LPN update operation code as a string constant.
 */
namespace SCM.WMS7.DTO.Filter
{
    public class LpnOperationDesc
    {
        public const string LpnOperationUpdate = "LpnOperationUpdate";
    }
}
