/*
 * Carries the stored-procedure name or API address that ExtendThirdPartyProcessor.Execute chooses
 * between.
 */
namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO
{
    public class ExtendThirdPartySettingDTO
    {
        public string PROC_NAME { get; set; }

        public string API_ADDRESS { get; set; }
    }
}
