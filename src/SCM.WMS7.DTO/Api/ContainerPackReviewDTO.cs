/*
 * Carries the header of a container pack review: container, customer, status, convergence
 * location, RFID results and total quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class ContainerPackReviewDTO
    {
        public string ContainerCode { get; set; }
        public string ContainerId { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// IsChangeCase and RFIDContainerFlag are strings, not booleans, so they hold whatever text
        /// the source supplies.
        /// </summary>
        public string IsChangeCase { get; set; }
        public string LocConverge { get; set; }
        public string RFIDAbnormalInfo { get; set; }
        public string RFIDContainerFlag { get; set; }
        public string RFIDResult { get; set; }
        public string Status { get; set; }
        public decimal? TotalQty { get; set; }
        /// <summary>
        /// details is held as one string rather than a typed list.
        /// </summary>
        public string details { get; set; }
    }
}
