// Stand-in for another system of the suite (SCM.TMS7.DTO.Api), which can't be had: declared from its uses in src/.
using SCM.TMS7.DTO.OrderInfo;
using System.Collections.Generic;

namespace SCM.TMS7.DTO.Api
{
    public class OrderAndUdfDTO
    {
        public string ORDER_ID { get; set; }
        public string C_ORDER_NO { get; set; }
        public string WH_ID { get; set; }
        public string RELEASE_FROM_TYPE_PSC { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string FORECAST_ARRIVE_DATE { get; set; }
        public string LATE_DELIVERY_DATE { get; set; }
        public string LATE_PICKUP_DATE { get; set; }
        public string ORDER_RELEASE_TYPE_PSC { get; set; }
        public string IS_URGENCY { get; set; }
        public string EXT_WAYBII_NO { get; set; }
        public List<OrderLineDTO> OrderLines { get; set; }
        public List<OrderEquipmentTypeApiDTO> OrderEquipmentTypes { get; set; }
        public List<OrderAmountEditDTO> OrderAmountLines { get; set; }
        public string CREATED_BY { get; set; }
        public string CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public string UPDATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DEST_ADDRESS { get; set; }
        public string DEST_CITY { get; set; }
        public string DEST_CONTACT_NAME { get; set; }
        public string DEST_CONTACT_PHONE { get; set; }
        public string DEST_COUNTRY_CODE_ID { get; set; }
        public string DEST_COUNTY_ID { get; set; }
        public string DEST_EMAIL { get; set; }
        public string DEST_LOCATION_NAME { get; set; }
        public string DEST_PROVINCE { get; set; }
        public string PLAN_SP_ID { get; set; }
        public string SRC_ADDRESS { get; set; }
        public string SRC_CITY { get; set; }
        public string SRC_CONTACT_NAME { get; set; }
        public string SRC_CONTACT_PHONE { get; set; }
        public string SRC_COUNTRY_CODE_ID { get; set; }
        public string SRC_COUNTY_ID { get; set; }
        public string SRC_LOCATION_NAME { get; set; }
        public string SRC_PROVINCE { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
        public string UDF10 { get; set; }
        public string ORDER_INFO_REMARK { get; set; }
        public string PLAN_TM_GID { get; set; }
        public string PLAN_TM_ID { get; set; }
        public string INCO_TERM_PSC { get; set; }
        public string PAY_METHOD { get; set; }
        public string TEMPERATURE_PSC { get; set; }
        public string UDF11 { get; set; }
        public string UDF12 { get; set; }
        public string SRC_LOCATION_ID { get; set; }
        public string DEST_LOCATION_ID { get; set; }
        public string SERVICE_LEVEL_PSC { get; set; }
        public string SALESMAN_DEPT { get; set; }
        public string SALESMAN_NAME { get; set; }
        public string DEST_POST_CODE { get; set; }
    }
}
