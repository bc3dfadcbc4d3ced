using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class WaveTemplateExtendedInfo
    {
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
