/*
 * One task line holding a task id, pick task type, replenishment id, owner, SKU, pack and unit
 * ids, and nullable pack and task quantities.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LpnUnderawayTaskDTO
    {
        public string EA_UOM_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PICK_TASK_TYPE { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TASK_ID { get; set; }
        public decimal? TASK_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
