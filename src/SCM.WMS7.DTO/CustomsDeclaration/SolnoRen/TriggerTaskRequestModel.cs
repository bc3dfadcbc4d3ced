namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public static class TriggerTaskRequestModel
    {
    }
}
