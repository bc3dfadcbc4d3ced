/*
 * Carries the fields of one item material record keyed by GUID. These are a current IM_Pnno group
 * and an IM_Old_Pnno group, each with a name, description, origin name and origin value. It also
 * holds vendor ID and name, IM_Pono, IM_Original_Item, two general descriptions and QC_PNNO.
 */
namespace SCM.WMS7.DTO.Query
{
    public class item_materialEditDTO
    {
        public string GUID { get; set; }
        public string IM_Chinese_Name { get; set; }
        public string IM_Description { get; set; }
        public string IM_ME1M_Vendor_No { get; set; }
        public string IM_Oice_Item_General_Descript { get; set; }
        public string IM_Old_Pnno { get; set; }
        public string IM_Old_Pnno_Desc { get; set; }
        public string IM_Old_Pnno_Name { get; set; }
        public string IM_Old_Pnno_OriginName { get; set; }
        public string IM_Old_Pnno_OriginPnno { get; set; }
        public string IM_Original_Item { get; set; }
        public string IM_Pnno { get; set; }
        public string IM_Pnno_Desc { get; set; }
        public string IM_Pnno_Name { get; set; }
        public string IM_Pnno_OriginName { get; set; }
        public string IM_Pnno_OriginPnno { get; set; }
        public string IM_Pono { get; set; }
        /// <summary>
        /// IM_Quality_Check_Flag is a string, not a bool, so whatever text is assigned passes
        /// through unchanged, and it is null when unset.
        /// </summary>
        public string IM_Quality_Check_Flag { get; set; }
        public string IM_Vendor { get; set; }
        public string IM_Vendor_name { get; set; }
        public string QC_PNNO { get; set; }
    }
}
