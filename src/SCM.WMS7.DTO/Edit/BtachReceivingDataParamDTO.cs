/*
 * Pairs the receiving data to save with the receiving data used as search criteria.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BtachReceivingDataParamDTO
    {
        public ReceivingDataDTO saveData { get; set; }
        public ReceivingDataDTO searchData { get; set; }
    }
}
