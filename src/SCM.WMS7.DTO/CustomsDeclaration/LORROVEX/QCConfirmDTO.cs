using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class QCConfirmDTO
    {
        public string SAVE_DATA { get; set; }
        public string SEARCH_DATA { get; set; }
    }
}
