/*
 * Returns a single location string, Loc, for a device task.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DeviceTaskResponseDTO
    {
        public string Loc { get; set; }
    }
}
