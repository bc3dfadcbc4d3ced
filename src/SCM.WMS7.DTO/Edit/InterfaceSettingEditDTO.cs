using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The interface_setting row as the UI edits and lists it (registered against interface_setting with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InterfaceSettingEditDTO
    {
        public string INTERFACE_URL { get; set; }
        public string PLATFORM_INTERFACE_ID { get; set; }
    }
}
