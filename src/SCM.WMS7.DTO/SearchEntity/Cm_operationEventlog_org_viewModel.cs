namespace SCM.WMS7.DTO.SearchEntity
{
    public class Cm_operationEventlog_org_viewModel
    {
    }
}
