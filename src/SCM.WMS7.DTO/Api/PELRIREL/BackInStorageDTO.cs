namespace SCM.WMS7.DTO.Api.PELRIREL
{
    /// <summary>A pallet sent back into storage: the pallet, its location, warehouse (and warehouse.zone), status, pick type and who sends it.</summary>
    public class BackInStorageDTO
    {
        public string Loc { get; set; }
        public string Inbound { get; set; }
        public string LPN_ID { get; set; }
        public string WH_ID { get; set; }
        public string WareHouse { get; set; }
        public string UserName { get; set; }
        public string LPN_STATUS { get; set; }
        public string PickingType { get; set; }
        public string UniqueValue { get; set; }
        public string Remark { get; set; }
    }
}
