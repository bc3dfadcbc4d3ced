/*
 * Holds only an exception message string.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DeviceTaskUDFSettingDTO
    {
        public string EXCEPTION_MESSAGE { get; set; }
    }
}
