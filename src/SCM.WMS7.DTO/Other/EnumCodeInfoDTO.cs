/*
 * Groups enum entries under a string CODE; DETAILS is null until set.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class EnumCodeInfoDTO
    {
        public string CODE { get; set; }
        public List<EnumCodeDetailInfoDTO> DETAILS { get; set; }
    }
}
