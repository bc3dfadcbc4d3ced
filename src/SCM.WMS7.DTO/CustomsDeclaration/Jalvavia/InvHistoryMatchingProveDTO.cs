namespace SCM.WMS7.DTO.CustomsDeclaration.Jalvavia
{
    public class InvHistoryMatchingProveDTO
    {
        public string SELECT_DAYS { get; set; }
    }
}
