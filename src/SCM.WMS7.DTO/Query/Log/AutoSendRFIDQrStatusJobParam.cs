/*
 * Bundles the settings for a job: two WHConfigQueryDTO configurations (WareHouse and QRHouse), a
 * Url and Token, the strings OwnerIds, exOrderTypes and whereexecDays, an IS_NEW flag, and an int
 * MaxCount that reads as 0 when unset.
 */
using SCM.RoleManage.DTO;
namespace SCM.WMS7.DTO.Query.Log
{
    public class AutoSendRFIDQrStatusJobParam
    {
        public string IS_NEW { get; set; }
        public int MaxCount { get; set; }
        public string OwnerIds { get; set; }
        public WHConfigQueryDTO QRHouse { get; set; }
        public string Token { get; set; }
        public string Url { get; set; }
        public WHConfigQueryDTO WareHouse { get; set; }
        public string exOrderTypes { get; set; }
        public string whereexecDays { get; set; }
    }
}
