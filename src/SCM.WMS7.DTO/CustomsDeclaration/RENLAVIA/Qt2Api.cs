using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class Qt2Api
    {
        public string Call { get; set; }
    }
}
