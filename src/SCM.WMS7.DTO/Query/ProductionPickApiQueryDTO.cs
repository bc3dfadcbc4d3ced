/*
 * API query filter for production picking by area, order type, owner, production id and production
 * line, all as text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ProductionPickApiQueryDTO
    {
        public string AREA_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
    }
}
