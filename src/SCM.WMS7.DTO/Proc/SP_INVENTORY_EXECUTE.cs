namespace SCM.WMS7.DTO.Proc
{
    public class SP_INVENTORY_EXECUTE
    {
    }
}
