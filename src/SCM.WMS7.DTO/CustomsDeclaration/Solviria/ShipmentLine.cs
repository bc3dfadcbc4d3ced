namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class ShipmentLine
    {
    }
}
