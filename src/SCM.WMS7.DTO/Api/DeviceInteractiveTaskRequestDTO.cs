/*
 * Wraps an operation name, its options and an optional strategy, which is null when none is
 * chosen.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class DeviceInteractiveTaskRequestDTO
    {
        public string Operation { get; set; }
        public DeviceInteractiveTaskOptions Options { get; set; }
        public DeviceInteractiveTaskStrategy? Strategy { get; set; }
    }
}
