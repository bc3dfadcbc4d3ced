/*
 * Declares one method that takes a list of Cm_operationEventlog_org_viewModel entries to insert
 * and returns nothing.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.SearchEntity
{
    public interface ICmOperationEventlogService_Org
    {
        void InsertCOperationEventlog_OrgByList(List<Cm_operationEventlog_org_viewModel> insertmodel);
    }
}
