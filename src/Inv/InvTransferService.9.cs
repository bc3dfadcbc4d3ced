/*
 * Saves inventory transfers submitted from RF or PDA devices and runs paged transfer queries.
 * RFTransfer opens a database transaction around RFTransferNoTran, commits it if any line
 * succeeded or there were no line results, and then sends an OMS message for confirmed transfers.
 * RFTransferNoTran calls SetData, adds the detail lines while the shared _order status is held at
 * New, and then restores that status. Depending on the requested status it then adds allocation
 * details or completion details. CheckFromAndToValue compares two objects' lot attribute
 * properties by reflection, and the three query methods page a table or view and map the rows to
 * DTOs.
 */
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using SCM.Util;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Ext;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ViewModels;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Consts;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO.EWaybill;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models.Common;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.OMS.FromWms.TaskInfo;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO.Enum.SyncBillExtension;
using SCM.Contract.Mobile;
using System.Net.Http;
using SCM.WMS7.DTO.Enum.InbExt;
using SCM.WMS7.Dto.Enum;
using SCM.WMS7.DTO.Enum.WTaskExt;
using SCM.WMS7.Service.Report.ReportService.ReportInventoryHandlerService.InPut.InAndOut;
using SCM.WMS7.Service.Report.ReportService.ReportInventoryHandlerService.InPut.InTransOut;
using SCM.WMS7.Service.Report.ReportService.ReportInventoryHandlerService.InPut.OutInTrans;
using SCM.WMS7.Service.Report.ReportService.ReportInventoryHandlerService.InPut.TransInTransOut;
using SCM.WMS7.Service.Report.ReportService.ReportInventoryHandlerService.InPut.TransInAndOut;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// 比较两个实体的主键字段是否相同
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="fromModel"></param>
        /// <param name="toModel"></param>
        /// <param name="fromprefixstr">转换出现在字段头的固定字符串</param>
        /// <param name="tofromprefixstr">转换出现到字段头的固定字符串</param>
        /// <returns></returns>
        private bool CheckFromAndToValue<T1, T2>(T1 fromModel, T2 toModel, string fromprefixstr, string tofromprefixstr)
        {
            // The property names of LotAttributeQueryDTO set which attributes are compared, so an
            // attribute must exist on that DTO to be checked at all.
            var lotattributefeilds = typeof(LotAttributeQueryDTO).GetProperties().ToList();

            var frompropertys = typeof(T1).GetProperties().ToList();

            var topropertys = typeof(T2).GetProperties().ToList();

            // Names in this list are skipped, so differences in warehouse, owner, SKU, lot, pack,
            // vendor or audit columns never make the result false.
            var ExcludeInfo = new List<string>
            {
                "WH_ID",
                "OWNER_ID",
                "SKU_ID",
                "LOT",
                "KEY_LOT",
                "PACK_ID",
                "VENDOR_ID",
                "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY"
            };
            foreach (var item in lotattributefeilds.Where(x => !ExcludeInfo.Contains(x.Name)))
            {
                //获取匹配的字段 比较二个输入
                var fromItem = frompropertys.FirstOrDefault(x => x.Name == fromprefixstr + item.Name);
                // For example, with fromprefixstr "A_" and tofromprefixstr "B_", the attribute "X"
                // is read from property "A_X" on fromModel and from "B_X" on toModel.
                var toitem = topropertys.FirstOrDefault(x => x.Name == tofromprefixstr + item.Name);
                // If either type lacks the prefixed property, that attribute is skipped and counts
                // as matching.
                if (fromItem != null && toitem != null)
                {
                    var fromValue = fromItem.GetValue(fromModel, null);
                    var toValue = toitem.GetValue(toModel, null);

                    // When both values are null they count as equal, but null on only one side
                    // goes on to the comparison and fails.
                    if (fromValue != null || toValue != null)
                    {
                        // object.Equals compares the boxed values, so values of different types,
                        // such as int 1 and long 1, count as different.
                        if (!Equals(fromValue, toValue))
                        {
                            return false;
                        }
                    }
                }
            }
            // Returns true when no compared attribute differs, which includes the case where no
            // property names matched.
            return true;
        }

        /// <summary>
        /// RF库间调拨
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isAllTransfer"></param>
        /// <param name="autoCreateID"></param>
        /// <param name="IsAllowedPart"></param>
        /// <returns></returns>
        public List<SyncResult> RFTransfer(InvTransferEditDTO data, bool isAllTransfer, string autoCreateID = "Y", string IsAllowedPart = "N")
        {
            var result = new List<SyncResult>();
            // Every timing log in this call measures from this moment, so each logged figure is
            // the running total rather than the time of one step.
            var excTime = DateTime.Now;
            //事务处理
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Each SyncResult reports one detail line, and IS_OK "Y" marks a line that
                    // succeeded.
                    result = RFTransferNoTran(data, isAllTransfer, autoCreateID, IsAllowedPart);


                    // The transaction is committed if there were no line results or at least one line
                    // succeeded; otherwise leaving the using block disposes it uncommitted and nothing is saved.
                    if (result.Any() && !result.Any(x => x.IS_OK == "Y"))
                        return result;

                    // The OMS message below is sent only after the commit and only for Confirmed
                    // transfers, so no message goes out for an unsaved transfer.
                    tran.Commit();
                    LogEx.LogInfo($"RFTransfer,tran.Commit():耗时:{(DateTime.Now - excTime).TotalMilliseconds}");
                    if (data.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed.ToString())
                    {
                        SendOMSMessage();
                        LogEx.LogInfo($"RFTransfer,SendOMSMessage:耗时:{(DateTime.Now - excTime).TotalMilliseconds}");
                    }

                    return result;
                }
                catch (Exception e)
                {
                    // The rollback undoes the partial writes, and the exception is then rethrown
                    // to the caller.
                    tran.Rollback();
                    throw e;
                }
            }
        }

        /// <summary>
        /// PDA交接>>>库间调拨>>>保存
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isAllTransfer"></param>
        /// <param name="autoCreateID"></param>
        /// <param name="IsAllowedPart"></param>
        /// <returns></returns>
        public List<SyncResult> RFTransferNoTran(InvTransferEditDTO data, bool isAllTransfer, string autoCreateID = "Y", string IsAllowedPart = "N")
        {
            var excTime = DateTime.Now;
            var result = new List<SyncResult>();
            // Orders without a source get "FromEdi" before SetData uses the data.
            if (string.IsNullOrEmpty(data.ORDER_FROM_SC))
                data.ORDER_FROM_SC = "FromEdi";

            SetData(data, true, autoCreateID);
            LogEx.LogInfo($"RFTransfer,SetData:耗时:{(DateTime.Now - excTime).TotalMilliseconds}");

            if (data.InvTransferDetails != null && data.InvTransferDetails.Any())
            {
                #region 添加明细
                // The requested status is kept aside so that AddDetails runs while the order is
                // New. The status is restored only after at least one line has succeeded.
                var order_status = _order.TRANSFER_STATUS_SC;
                _order.TRANSFER_STATUS_SC = InvTransferStatus.New;

                //完全调转，直接生成对应的明细
                if (isAllTransfer)
                {
                    //重新拼接明细
                    data.InvTransferDetails = BuildDetails(data.InvTransferDetails, isAllTransfer, autoCreateID);
                }

                result = AddDetails(data.InvTransferDetails, autoCreateID, IsAllowedPart);
                LogEx.LogInfo($"RFTransfer,AddDetails:耗时:{(DateTime.Now - excTime).TotalMilliseconds}");

                // If no line succeeded, the method returns here with the order still at New and
                // skips the allocation and completion steps, so RFTransfer does not commit.
                if (!result.Any(x => x.IS_OK == "Y"))
                    return result;

                _order.TRANSFER_STATUS_SC = order_status;
                #endregion
            }

            //生成对应的相关分配明细
            if (data.TRANSFER_STATUS_SC == InvTransferStatus.Allocated.ToString())
            {
                AddAllocateDetails();
                LogEx.LogInfo($"RFTransfer,AddAllocateDetails:耗时:{(DateTime.Now - excTime).TotalMilliseconds}");
            }

            //生成对应的相关交接及拉料明细
            if (data.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed.ToString())
            {
                // For a Confirmed transfer, AddComplatedDetails adds the handover and
                // material-pull details.
                AddComplatedDetails();
                LogEx.LogInfo($"RFTransfer,AddComplatedDetails:耗时:{(DateTime.Now - excTime).TotalMilliseconds}");
            }
            return result;
        }

        #region 以下为自己新增方法
        /// <summary>
        /// 功能描述：通过DynamicSearch 动态查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvTransferQueryDTO> GetInvTransferListByQuery(SearchParameters searchParameters)
        {
            // The repository applies the filters and paging in searchParameters, and the rows are
            // then mapped one-to-one to query DTOs.
            List<inv_transfer> list = _repo.GetByPage<inv_transfer>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<inv_transfer>, List<InvTransferQueryDTO>>(list);
        }

        /// <summary>
        /// 功能描述:通过DynamicSearch 动态查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvTransferDetailQueryDTO> GetInvTransferDetailListByQuery(SearchParameters searchParameters)
        {
            // Rows come from the v_inv_transfer_detail_list view rather than a base table.
            List<v_inv_transfer_detail_list> list = _repo.GetByPage<v_inv_transfer_detail_list>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<v_inv_transfer_detail_list>, List<InvTransferDetailQueryDTO>>(list);
        }

        /// <summary>
        /// 查询出在库存调拨详细拣货信息表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvTransferPickDetailQueryDTO> GetInvTransferPickDetailListByQuery(SearchParameters searchParameters)
        {
            // Pick detail rows are paged the same way and mapped to InvTransferPickDetailQueryDTO.
            List<inv_transfer_pick_detail> list = _repo.GetByPage<inv_transfer_pick_detail>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<inv_transfer_pick_detail>, List<InvTransferPickDetailQueryDTO>>(list);
        }
        #endregion

    }
}
