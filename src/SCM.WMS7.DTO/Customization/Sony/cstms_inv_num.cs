namespace SCM.WMS7.DTO.Customization.Sony
{
    public class cstms_inv_num
    {
    }
}
