/*
 * Holds one custom_data_source in Order, with Init taking either an id or an entity. Delete, Audit
 * and CancelAudit take no arguments, so they act on state the service holds, such as Order after
 * Init; Search and Get look records up.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.CustomDataSource
{
    /// <summary>
    /// 自定义数据源
    /// </summary>
    public interface ICustomDataSourceService
    {
        custom_data_source Order { get; }

        void Init(string id);

        void Init(custom_data_source order);

        List<custom_data_source> Search(SearchParameters searchParameters);
        custom_data_source Get(string id);

        string Create(CustomDataSourceEditDTO entity);

        void Edit(CustomDataSourceEditDTO entity);

        void Delete();

        void Audit();

        void CancelAudit();
    }
}
