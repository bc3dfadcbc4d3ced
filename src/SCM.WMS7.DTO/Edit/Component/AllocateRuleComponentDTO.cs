namespace SCM.WMS7.DTO.Edit.Component
{
    public class AllocateRuleComponentDTO
    {
    }
}
