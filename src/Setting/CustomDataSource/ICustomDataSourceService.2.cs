/*
 * Declares custom data source handling around a current record. Init loads it by id or takes a
 * given record, and Order exposes it. Delete, Audit and CancelAudit take no id, so they work from
 * the record set earlier.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.CustomDataSource
{
    public interface ICustomDataSourceService
    {
        custom_data_source Order { get; }

        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string id);

        /// <summary>
        /// 初始化
        /// </summary>
        void Init(custom_data_source order);

        List<custom_data_source> Search(SearchParameters searchParameters);

        custom_data_source Get(string id);

        string Create(CustomDataSourceEditDTO entity);

        void Edit(CustomDataSourceEditDTO entity);

        void Delete();


        //审核
        void Audit();

        //取消审核
        void CancelAudit();
    }
}
