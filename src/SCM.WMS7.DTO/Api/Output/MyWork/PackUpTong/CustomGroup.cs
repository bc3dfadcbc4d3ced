/*
 * Four string fields: customer, SKU, pick location and pick status.
 */
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class CustomGroup
    {
        public string CUSTOMER_ID { get; set; }
        public string PICK_LOC { get; set; }
        public string PICK_STATUS { get; set; }
        public string SKU_ID { get; set; }
    }
}
