/*
 * Pairs an equipment id with a GroupType enum value.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class LaunchDeviceTaskSetting
    {
        public string EQUIPMENT_ID { get; set; }
        public GroupType GROUP_TYPE { get; set; }
    }
}
