/*
 * Gathers what a shipping label print needs: shipper and customer address blocks, shipping order,
 * packing and carton identifiers, order amount, gross weight, shipment date, interface settings
 * and the URLs tied to label output. The nested EXPORT_DOCUMENT list carries ExportDocumentDTO
 * lines with per-SKU customs values and weights, and two bool flags mark bulk goods and whether a
 * label is printed.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Print
{
    public class PrintLableDTO
    {
        public string CALL_NAME { get; set; }
        public string CARTON_NO { get; set; }
        public string CASH_ON_DELIVERY { get; set; }
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_CITY { get; set; }
        public string CUSTOMER_COUNTRY { get; set; }
        public string CUSTOMER_EMAIL { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_NAME1 { get; set; }
        public string CUSTOMER_NAME2 { get; set; }
        public string CUSTOMER_REF { get; set; }
        public string CUSTOMER_ZIP { get; set; }
        /// <summary>
        /// EXPORT_DOCUMENT stays null unless assigned, so readers must check it before iterating.
        /// </summary>
        public List<ExportDocumentDTO> EXPORT_DOCUMENT { get; set; }
        public string EXPORT_LABEL_URL { get; set; }
        public string INTERFACE_SETTING { get; set; }
        public string INTERFACE_URL { get; set; }
        /// <summary>
        /// Both bool flags default to false, so an object left unset reads as not bulk goods and
        /// not printing a label.
        /// </summary>
        public bool IS_BULK_GOODS { get; set; }
        public bool IS_PRINT_LABLE { get; set; }
        public string LABLE_URL { get; set; }
        /// <summary>
        /// ORDER_AMOUNT, SHIPMENT_DATE and TOTAL_GROSS_WGT are nullable, so an absent value stays
        /// null rather than becoming zero or a default date.
        /// </summary>
        public decimal? ORDER_AMOUNT { get; set; }
        public DateTime? SHIPMENT_DATE { get; set; }
        public string SHIPPER_ADDRESS { get; set; }
        public string SHIPPER_CITY { get; set; }
        public string SHIPPER_COUNTRY { get; set; }
        public string SHIPPER_EMAIL { get; set; }
        public string SHIPPER_NAME { get; set; }
        public string SHIPPER_PHONE { get; set; }
        public string SHIPPER_STREET_NUMBER { get; set; }
        public string SHIPPER_ZIP { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
    }
}
