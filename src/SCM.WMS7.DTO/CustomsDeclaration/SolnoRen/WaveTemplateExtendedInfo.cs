using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    /// <summary>The device task setting of a wave template: its equipment and how the tasks are grouped.</summary>
    public class WaveTemplateExtendedInfo : LaunchDeviceTaskSetting
    {
        public WaveTemplateExtendedInfo()
        {
        }

        public WaveTemplateExtendedInfo(string waveTemplateId, string equipmentId, GroupType groupType)
        {
            WAVE_TEMPLATE_ID = waveTemplateId;
            EQUIPMENT_ID = equipmentId;
            GROUP_TYPE = groupType;
        }

        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
