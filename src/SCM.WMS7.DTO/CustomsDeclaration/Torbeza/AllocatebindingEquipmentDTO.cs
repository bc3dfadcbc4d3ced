namespace SCM.WMS7.DTO.CustomsDeclaration.Torbeza
{
    public class AllocatebindingEquipmentDTO
    {
    }
}
