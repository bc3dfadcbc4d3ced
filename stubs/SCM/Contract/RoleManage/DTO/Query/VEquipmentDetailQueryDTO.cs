// Stand-in for another system of the suite (SCM.Contract.RoleManage.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Contract.RoleManage.DTO.Query
{
    public class VEquipmentDetailQueryDTO
    {
        public string LPN_ID { get; set; }
        public object LPN_DTO { get; set; }
    }
}
