/*
 * Wraps a list of UpdateTransportOrderExtDTO entries in OrderExts, which is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Zalteza
{
    public class UpdateTransportInfoDTO
    {
        public List<UpdateTransportOrderExtDTO> OrderExts { get; set; }
    }
}
