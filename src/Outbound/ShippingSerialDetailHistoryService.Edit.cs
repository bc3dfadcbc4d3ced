/*
 * Edits a single shipping serial history record and bulk-updates user-defined fields on the serial
 * history rows of one shipping order. Edit loads the record into the cached _serialHistory field
 * and checks that it exists and that its status allows editing. It also checks that a changed
 * serial number is not already a New inventory serial of the same owner and SKU, then maps the DTO
 * onto the record, marks it for EDI resync and commits. UpdateUdf searches by order and serial
 * list, requires at least as many rows as requested serials, applies the prefixed fields and
 * commits through the wrapper unit of work.
 */
using NetCore.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Message.Common.EventBusData;

#nullable enable
namespace SCM.WMS7.Service.Outbound
{
    public class ShippingSerialDetailHistoryService : BaseService, IService.IShippingSerialDetailHistoryService
    {
        public ShippingSerialDetailHistoryService(IWmsWorkContext unity)
        {
            // searchNum is the page size for the UpdateUdf search, so at most 9999 rows are
            // returned.
            this.searchNum = 9999;
            this._unity = unity;
            this._baseDataEx = this._unity.Resolve<BaseDataServiceEx>();
            this._crud = this._unity.Resolve<CrudRepositoryBase>();
            this._unitofWork = this._unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._unitOfWorkWrap = this._unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public void Edit(ShippingSerialDetailHistoryEditDTO serialHistoryModel)
        {
            // SetParam loads the record only when none is cached. A second Edit on the same
            // instance therefore reuses the first record even if the GUID differs.
            this.SetParam(serialHistoryModel.SERIAL_GUID);
            this.CheckExist();
            this.CheckStatus();
            this.CheckSerailNo(serialHistoryModel);
            // The DTO is mapped onto the tracked record only after all checks have passed, so a
            // failed check leaves the record unchanged.
            AutoMapperTool.Map<ShippingSerialDetailHistoryEditDTO, shipping_serial_detail_history>(serialHistoryModel, this._serialHistory, null);
            this.AutoFillModelData(this._serialHistory);
            // Every edit resets the EDI sync flag to N.
            this._serialHistory.IS_EDI_SYNC_FLG = "N";
            this._unitofWork.Commit(true);
        }

        private void SetParam(string guid)
        {
            if (this._serialHistory == null)
            {
                this._serialHistory = this.GetModelByGuid(guid);
            }
        }

        /// <summary>
        /// Lets a caller supply the record in advance. It has no effect if a record is already
        /// cached.
        /// </summary>
        public void SetParam(shipping_serial_detail_history serialHistory)
        {
            if (this._serialHistory == null)
            {
                this._serialHistory = serialHistory;
            }
        }

        public void CheckStatus()
        {
            // Shipped serials can be edited only when the system setting SYS-10100 is switched on.
            if (this._serialHistory.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped && !CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-10100", "", false))
            {
                throw new BusinessException(C.R("Outbound_000398!"));
            }
        }

        private void CheckSerailNo(ShippingSerialDetailHistoryEditDTO serialHistoryModel)
        {
            // The check runs only when the serial number changes.
            if (this._serialHistory.SERIAL_NO != serialHistoryModel.SERIAL_NO)
            {
                inv_serial inv_serial = this._crud.Get<inv_serial>((inv_serial n) => n.SERIAL_NO == serialHistoryModel.SERIAL_NO, false);
                // The new number is rejected only when an inventory serial with that number has
                // the same owner and SKU and status New. A missing serial, or one of another owner
                // or SKU, passes.
                if (inv_serial != null && inv_serial.OWNER_ID == serialHistoryModel.OWNER_ID && inv_serial.SKU_ID == serialHistoryModel.SKU_ID && inv_serial.SERIAL_STATUS == InvSerialStatus.New)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000399"), serialHistoryModel.SERIAL_NO));
                }
            }
        }

        private void CheckExist()
        {
            if (this._serialHistory == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }

        public List<shipping_serial_detail_history> Search(SearchParameters searchParameters)
        {
            // Returns only one page, sized by the parameters' PageInfo.
            return this._crud.GetByPage<shipping_serial_detail_history>(searchParameters, "", false).ToList<shipping_serial_detail_history>();
        }

        public shipping_serial_detail_history? GetModelByGuid(string guid)
        {
            return this._crud.GetByID<shipping_serial_detail_history>(new object[]
            {
                guid
            });
        }

        public void UpdateUdf(string shippingOrderId, List<string> serialNos, UDFSettingDTO udf)
        {
            SearchParameters param = this.BuildSearchSSHDParameters(shippingOrderId, serialNos);
            List<shipping_serial_detail_history> serialHistorys = this.Search(param);
            // Throws before any change is made if fewer rows were found than serials requested.
            this.CheckSSHDExists(shippingOrderId, serialHistorys, serialNos);
            this.UpdateUdf(serialHistorys, udf);
            // Commits even when udf is null and nothing was changed.
            this._unitOfWorkWrap.Commit();
        }

        private SearchParameters BuildSearchSSHDParameters(string shippingOrderId, List<string> serialNos)
        {
            SearchParameters param = new SearchParameters();
            param.PageInfo.PageSize = this.searchNum;
            param.QueryModel.Items.Add(new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.Equal,
                Value = shippingOrderId
            });
            // The serial list is matched with StdIn.
            param.QueryModel.Items.Add(new ConditionItem
            {
                Field = "SERIAL_NO",
                Method = QueryMethod.StdIn,
                Value = serialNos
            });
            return param;
        }

        private void UpdateUdf(List<shipping_serial_detail_history> serialHistorys, UDFSettingDTO udf)
        {
            if (udf != null)
            {
                foreach (shipping_serial_detail_history source in serialHistorys)
                {
                    // Copies the UDF values onto each row using the SSHD_ prefix.
                    source.Extend(udf, "SSHD_", false, null, Array.Empty<string>());
                }
            }
        }

        private void CheckSSHDExists(string shippingOrderId, List<shipping_serial_detail_history> serialHistorys, List<string> serialNos)
        {
            // The check compares counts only. For example, requesting A and A with one matching
            // row gives 2 > 1 and throws. Extra duplicate rows can hide a missing serial.
            if (serialNos.Count > serialHistorys.Count)
            {
                List<string> list = serialNos.Except(from n in serialHistorys
                                                     select n.SERIAL_NO).ToList<string>();
                throw new BusinessException(C.R("Outbound_001112"));
            }
        }

        private IWmsWorkContext _unity;

        private BaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// Cached across calls and set only once per instance by either SetParam.
        /// </summary>
        private shipping_serial_detail_history? _serialHistory;

        private int searchNum;
    }
}
