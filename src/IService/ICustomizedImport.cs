/*
 * ImportExcute takes rows with an import type, template id and id, and returns a list of objects.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.Service.IService
{
    public interface ICustomizedImport
    {
      List<object> ImportExcute(List<object> listObject, string importType, string templateId,string id);

    }
}
