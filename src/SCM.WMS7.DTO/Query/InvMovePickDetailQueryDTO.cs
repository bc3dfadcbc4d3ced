/*
 * Describes one move pick line as plain properties: source location, pallet and case, target
 * location, pallet and case, quantities, and the device and task fields.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A move pick line filled from inv_move_pick_detail and v_inv_move_pick_detail, and a search form over it (GetSqlWhereByModel{InvMovePickDetailQueryDTO, inv_move_pick_detail}): added non-text members are nullable.</summary>
    public class InvMovePickDetailQueryDTO
    {
        public string LOC { get; set; }
        /// <summary>
        /// LPN_DTO and TO_LPN_DTO are object references beside the plain LPN_ID and TO_LPN_ID
        /// strings; nothing here keeps each pair in step, so code that sets one has to set the
        /// other if both are read.
        /// </summary>
        public LpnQueryDTO LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public string MOVE_ID { get; set; }
        /// <summary>
        /// MOVE_QTY is a non-nullable decimal, so it reads 0 when unset and can't express a missing
        /// value.
        /// </summary>
        public decimal MOVE_QTY { get; set; }
        public string MOVE_STATUS_SC { get; set; }
        public string OWNER_CODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CODE { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public LpnQueryDTO TO_LPN_DTO { get; set; }
        public string TO_LPN_ID { get; set; }
        public string BIN_ID { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string DESIGNATE_BY { get; set; }
        public System.DateTime? DESIGNATE_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string GUID { get; set; }
        public string INV_MOVE_TASK_ID { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_SYNC_UPD { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID and QTY are non-nullable too, so each always has a value, 0 if not set, and code
        /// reading them can't tell unset from zero.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOT { get; set; }
        public string MOVE_TYPE { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string PACK_ID { get; set; }
        public string PHYSICS_ACTUAL_LOC { get; set; }
        public string PHYSICS_ACTUAL_TO_LOC { get; set; }
        public decimal QTY { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        /// <summary>
        /// PASSAGE is nullable, so it can stay null when no value is given.
        /// </summary>
        public decimal? PASSAGE { get; set; }
    }
}
