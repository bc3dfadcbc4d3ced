namespace SCM.WMS7.DTO.Customization.Sony
{
    public class cstms_inv_num
    {
        public string CSTMS_INV_NUM { get; set; }
        public string GUID { get; set; }
        public string IS_CREATED { get; set; }
    }
}
