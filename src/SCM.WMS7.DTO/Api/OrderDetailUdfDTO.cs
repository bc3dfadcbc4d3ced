/*
 * Attaches a UDFSettingDTO to an order line through a nullable lineId.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderDetailUdfDTO
    {
        public UDFSettingDTO Udf { get; set; }
        public decimal? lineId { get; set; }
    }
}
