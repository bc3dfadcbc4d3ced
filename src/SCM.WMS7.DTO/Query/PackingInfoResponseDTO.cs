/*
 * Response shape for packing information: the order, carrier and transport mode, the sending and
 * receiving sites, and a nested list of ChildPackingInfoResponseDTO entries.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PackingInfoResponseDTO
    {
        public string CarrierId { get; set; }
        public string ExternalOrderId { get; set; }
        public string FactoryId { get; set; }
        public string OrderType { get; set; }
        public string PackingId { get; set; }
        /// <summary>
        /// This list is null until assigned, so readers must check for null before enumerating it.
        /// </summary>
        public List<ChildPackingInfoResponseDTO> PackingInfoResponses { get; set; }
        public string ReceiveAddress { get; set; }
        public string ReceiveFactory { get; set; }
        public string ReceiveWarehouse { get; set; }
        public string ReceiveWh { get; set; }
        public string TransportModeId { get; set; }
        public string WarehouseId { get; set; }
        public string WaybillNo { get; set; }
        public string WhId { get; set; }
    }
}
