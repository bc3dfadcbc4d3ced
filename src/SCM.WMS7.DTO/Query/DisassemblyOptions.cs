/*
 * Carries the device type for a disassembly as an EnumOperationDeviceType.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyOptions
    {
        public EnumOperationDeviceType DeviceType { get; set; }
    }
}
