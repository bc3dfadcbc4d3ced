/*
 * Business-type codes are kept as const strings, each equal to its member name, so nameof(member)
 * and the value give the same text. Being const, the values are compiled into calling code and can
 * serve as switch case labels; changing one alters stored or compared text, while callers not yet
 * rebuilt keep the old text. String == is ordinal and case-sensitive, so stored text must match
 * exactly.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes of MercyType, stored and compared as text; each member's value is its name.
    /// </summary>
    public static class MercyType
    {
        public const string Shipping = "Shipping";
        public const string ShippingExec = "ShippingExec";
        public const string InvCount = "InvCount";
        /// <summary>
        /// The InvQueryBy members differ only by suffix: InvQueryBySku is a prefix of
        /// InvQueryBySku_LOC, and InvQueryByLot of both _LOC_LPN forms, so StartsWith tests would
        /// match several of them; compare whole values.
        /// </summary>
        public const string InvQueryBySku_LOC = "InvQueryBySku_LOC";
        public const string InvQueryByLot = "InvQueryByLot";
        public const string InvQueryByKeyLot = "InvQueryByKeyLot";
        public const string InvQueryByLot_LOC_LPN_CASE = "InvQueryByLot_LOC_LPN_CASE";
        public const string InvQueryByLPN = "InvQueryByLPN";
        public const string InvQueryByLot_LOC_LPN = "InvQueryByLot_LOC_LPN";
        public const string QcDetail = "QcDetail";
        /// <summary>
        /// Receipt is a prefix of ReceiptEquipment, ReceiptDetail and ReceiptDetailHistroy, so only
        /// a whole-string comparison tells them apart.
        /// </summary>
        public const string Receipt = "Receipt";
        public const string Palletized = "Palletized";
        public const string Receiving = "Receiving";
        public const string Putaway = "Putaway";
        public const string Qc = "Qc";
        public const string ReceiptEquipment = "ReceiptEquipment";
        /// <summary>
        /// ShippingOrder, ShippingPacking and ShippingIntransit all begin with Shipping, which is
        /// itself a separate code above.
        /// </summary>
        public const string ShippingOrder = "ShippingOrder";
        public const string ShippingPacking = "ShippingPacking";
        public const string ShippingIntransit = "ShippingIntransit";
        public const string Wave = "Wave";
        /// <summary>
        /// WaveTemplate is a code of its own, distinct from Wave even though it begins with it.
        /// </summary>
        public const string WaveTemplate = "WaveTemplate";
        public const string LoadOrde = "LoadOrde";
        public const string InvMove = "InvMove";
        public const string InvAdj = "InvAdj";
        public const string InvTransfer = "InvTransfer";
        public const string InvHold = "InvHold";
        public const string VasCharge = "VasCharge";
        public const string InvQueryBySku = "InvQueryBySku";
        public const string InvTransQuery = "InvTransQuery";
        public const string Contract = "Contract";
        public const string ContractRate = "ContractRate";
        public const string Payable = "Payable";
        public const string Receivable = "Receivable";
        public const string PaymentStatement = "PaymentStatement";
        public const string Vas = "Vas";
        public const string DisassemblyOrde = "DisassemblyOrde";
        public const string AssemblyOrde = "AssemblyOrde";
        public const string HandLabelOrder = "HandLabelOrder";
        public const string HandoverOrder = "HandoverOrder";
        public const string InvOtransfer = "InvOtransfer";
        public const string PalletizedDetail = "PalletizedDetail";
        public const string PersonnelManage = "PersonnelManage";
        public const string QcCIQ = "QcCIQ";
        public const string Replenishment = "Replenishment";
        public const string ReplenishmentTemplate = "ReplenishmentTemplate";
        public const string ShippingContainer = "ShippingContainer";
        public const string ShippingDetail = "ShippingDetail";
        public const string ReceiptDetail = "ReceiptDetail";
        public const string StockupTask = "StockupTask";
        public const string ShippingPickDetail = "ShippingPickDetail";
        public const string ReceiptDetailHistroy = "ReceiptDetailHistroy";
        public const string PutawayTaskDetail = "PutawayTaskDetail";
        public const string InventoryHistory = "InventoryHistory";
        /// <summary>
        /// Every value in the class is distinct, so each code maps back to exactly one member; a
        /// new member needs text not already used.
        /// </summary>
        public const string InvSerial = "InvSerial";
    }
}
