/*
 * Four strings describing a call: direction, direction character, business system and originating
 * business system.
 */
namespace SCM.WMS7.DTO.Other.DeviceInteractiveTask
{
    public class CallDirectionInfo
    {
        public string BusinessSystem { get; set; }
        public string Direction { get; set; }
        public string DirectionCharacter { get; set; }
        public string OriginBusinessSystem { get; set; }
    }
}
