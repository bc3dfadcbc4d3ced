/*
 * Edits shipping serial history records and sets their UDF values. Edit loads one record into
 * _serialHistory, checks that it exists, that its status allows editing and that a changed serial
 * number is not in use, then maps the DTO onto that tracked entity and commits through
 * _unitofWork. SetParam loads only while _serialHistory is null, so a record preset through the
 * public overload is the one Edit changes. UpdateUdf finds records by order id and a list of
 * serial numbers and throws if fewer records than serial numbers come back. It then extends each
 * record from the UDF DTO and commits through _unitOfWorkWrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Contract;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.BaseDataService;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Core.StandardLib.System;
using WebUI=Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库单序列号业务服务接口
    /// </summary>
    public class ShippingSerialDetailHistoryService :Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IShippingSerialDetailHistoryService
    {
        
        /// <summary>
        /// 当前容器
        /// </summary>
        private IWmsWorkContext _unity = null;
        /// <summary>
        /// 基础数据服务
        /// </summary>
        private BaseDataServiceEx _baseDataEx = null;
        /// <summary>
        /// 数据仓储基础服务
        /// </summary>
        private CrudRepositoryBase _crud = null;
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork = null;
        /// <summary>
        /// 工作单元包裹类
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap = null;
        /// <summary>
        /// 序列号历史信息
        /// </summary>
        private shipping_serial_detail_history _serialHistory = null;
        /// <summary>
        /// 修改出库单序列号
        /// </summary>
        /// <param name="serialHistoryModel">序列号历史信息实体</param>
        public void Edit(ShippingSerialDetailHistoryEditDTO serialHistoryModel)
        {
            // The record is looked up by the DTO's GUID only when none is held yet, so a record
            // preset through the public SetParam is edited whatever GUID the DTO carries.
            SetParam(serialHistoryModel.SERIAL_GUID);
            // This has to come before the other checks, which read fields of _serialHistory and
            // would fail on a missing record.
            CheckExist();
            CheckStatus();
            CheckSerailNo(serialHistoryModel);
            // The DTO is mapped onto the loaded entity in place, so the commit saves changes to
            // that same record rather than inserting a new one.
            AutoMapperTool.Map<ShippingSerialDetailHistoryEditDTO, shipping_serial_detail_history>(serialHistoryModel, _serialHistory);
            this.AutoFillModelData(_serialHistory);
            // This is set after the mapping, so every edit leaves the flag at "N" whatever value
            // the DTO carried.
            _serialHistory.IS_EDI_SYNC_FLG = "N";
            _unitofWork.Commit();
        }
        /// <summary>
        /// 参数初始化
        /// </summary>
        /// <param name="guid">序列号GUID</param>
        private void SetParam(string guid)
        {
            // The first record loaded stays: a later call with a different GUID on the same
            // instance changes nothing.
            if (_serialHistory == null)
            {
                _serialHistory = this.GetModelByGuid(guid);
            }
        }
        /// <summary>
        /// 参数初始化
        /// </summary>
        /// <param name="serialHistory">序列号</param>
        public void SetParam(shipping_serial_detail_history serialHistory)
        {
            if (_serialHistory == null)
            {
                _serialHistory = serialHistory;
            }
        }
        /// <summary>
        /// 判断状态
        /// </summary>
        public void CheckStatus()
        {
            // A shipped serial may be edited only while the "SYS-10100" setting switch is on;
            // records in any other status always pass.
            if (_serialHistory.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped && !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10100"))
            {
                throw new BusinessException(WebUI.C.R("Outbound_000398!"));
            }
        }
        /// <summary>
        /// 判断序列号
        /// </summary>
        /// <param name="serialHistoryModel">序列号实体</param>
        private void CheckSerailNo(ShippingSerialDetailHistoryEditDTO serialHistoryModel)
        {
            // Inventory is read only when the serial number changes; keeping the same number skips
            // this check.
            if (_serialHistory.SERIAL_NO != serialHistoryModel.SERIAL_NO)
            {
                inv_serial invSerial = _crud.Get<inv_serial>(n => n.SERIAL_NO == serialHistoryModel.SERIAL_NO);
                // A new number is refused only when an inventory serial with it exists for the
                // same owner and SKU as the DTO and is in New status. The same number under
                // another owner or SKU, or in another status, is allowed.
                if (invSerial != null && invSerial.OWNER_ID == serialHistoryModel.OWNER_ID && invSerial.SKU_ID == serialHistoryModel.SKU_ID && invSerial.SERIAL_STATUS == InvSerialStatus.New)
                {
                    throw new BusinessException(string.Format(WebUI.C.R("Outbound_000399"), serialHistoryModel.SERIAL_NO));
                }
            }
        }
        /// <summary>
        /// 判断是否存在
        /// </summary>
        private void CheckExist()
        {
            if (_serialHistory == null)
            {
                throw new BusinessException(WebUI.C.R("Outbound_000006"));
            }
        }


        /// <summary>
        /// 查询客户订单序列号
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<shipping_serial_detail_history> Search(SearchParameters searchParameters)
        {
            // The page settings inside searchParameters bound how many records come back.
            return _crud.GetByPage<shipping_serial_detail_history>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询客户订单序列号
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public shipping_serial_detail_history GetModelByGuid(string guid)
        {
            return _crud.GetByID<shipping_serial_detail_history>(guid);
        }


        /// <summary>
        /// 修改UDF
        /// </summary>
        public void UpdateUdf(string shippingOrderId, List<string> serialNos, UDFSettingDTO udf)
        {
            SearchParameters searchParameters = this.BuildSearchSSHDParameters(shippingOrderId, serialNos);
            List<shipping_serial_detail_history> serialHistorys = this.Search(searchParameters);
            // For example, serial numbers ["A","B","C"] with records found only for A and B give 3
            // > 2, so this throws before any UDF is written.
            this.CheckSSHDExists(shippingOrderId, serialHistorys, serialNos);
            // Only records that were found are changed, and all of them are written in the single
            // commit that follows.
            this.UpdateUdf(serialHistorys, udf);
            _unitOfWorkWrap.Commit();
        }
        private SearchParameters BuildSearchSSHDParameters(string shippingOrderId, List<string> serialNos)
        {
            // SERIAL_NO is matched against every value in the list through Include, and at most
            // searchNum records are returned.
            return new SearchParameters()
            {
                PageInfo= { PageSize= searchNum },
                QueryModel =
                {
                    Items =
                    {
                        new ConditionItem{Field="SHIPPING_ORDER_ID",Method=QueryMethod.Equal,Value=shippingOrderId},
                        new ConditionItem{Field="SERIAL_NO",Method=QueryMethod.Include,Value=serialNos},
                    }
                }
            };
        }
        private void UpdateUdf(List<shipping_serial_detail_history> serialHistorys,UDFSettingDTO udf)
        {
            // With a null udf no record changes, yet the caller still commits.
            if (udf != null)
            {
                serialHistorys.ForEach(serialHistory =>
                {
                    serialHistory.Extend(udf, "SSHD_", false);
                });
            }
        }
        private void CheckSSHDExists(string shippingOrderId, List<shipping_serial_detail_history> serialHistorys, List<string> serialNos)
        {
            // Only the counts are compared: a duplicated serial number such as ["A","A"] with one
            // record found gives 2 > 1 and also throws.
            if (serialNos.Count > serialHistorys.Count)
            {
                serialNos
                    .Except(serialHistorys.Select(n => n.SERIAL_NO))
                    .ToList();
                throw new BusinessException(WebUI.C.R("Outbound_001112"));
                //序列号不存在订单序列号表
            }
        }
    }
}
