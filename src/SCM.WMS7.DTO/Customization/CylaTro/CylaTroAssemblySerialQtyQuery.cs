namespace SCM.WMS7.DTO.Customization.CylaTro
{
    public class CylaTroAssemblySerialQtyQuery
    {
    }
}
