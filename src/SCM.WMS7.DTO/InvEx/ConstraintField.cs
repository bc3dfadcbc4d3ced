namespace SCM.WMS7.DTO.InvEx
{
    public class ConstraintField
    {
    }
}
