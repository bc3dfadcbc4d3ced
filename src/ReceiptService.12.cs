/*
 * Turns a receipt's received lines into putaway suggestion rows, copies lot attributes from
 * received lines onto inventory transactions and lot records, and also holds a receipt history row
 * with its extend settings until it is saved. It also flags receipts as EDI-synced and wraps
 * several paged and dynamic searches. The methods share the current receipt in _order, the
 * repository and one unit of work, so most writes stay pending until Commit or a method that
 * commits itself. SetReceivingDetailHistory, and optionally SetReceivingDetailHistoryExtendInfo,
 * must run before SaveReceivingDetailHistory, which does nothing otherwise. Post events are
 * registered first and built only after the commit.
 */
using Autofac;
using Autofac.Core;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Applications.Contract.IServices;
using Quantum.Applications.DataModels;
using Quantum.Applications.Logic.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FrameWorkCore.ConfigurationProxy;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebApi.Service;
using Quantum.FrameworkCore.TxtProcessor;
using Quantum.Utility;
using SCM.Contract.Cloud.MethodModel;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Mobile.MethodModel.JavaModel;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.MethodModel;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.Method;
using SCM.Contract.WebApi.Model;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.MethodModel;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.ArchiveTable;
using SCM.WMS7.DTO.Atjoins;
using SCM.WMS7.DTO.CustomerModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryModels;
using SCM.WMS7.DTO.SapModel.Mapper;
using SCM.WMS7.DTO.SapRFCSetting;
using SCM.WMS7.DTO.SystemSetting.PDASetting;
using SCM.WMS7.DTO.UpdateModels;
using SCM.WMS7.DTO.ViewModels;
using SCM.WMS7.Model.Archive;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Avl;
using SCM.WMS7.Service.AvlAutoJoinHelper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SystemSetting;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 构建上架数据
        /// </summary>
        /// <param name="receiptdetaildatas"></param>
        private void BuildPutwayDatas(List<receipt_detail_history> receiptdetaildatas)
        {
            // The event code is registered before any change is made, and BuildPostEvents runs
            // only after the commit at the end, so the events are built from data that has already
            // been saved.
            var message = _unity.Resolve<MessageTool>();
            message.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_DETAIL);

            List<string> guidlist = new List<string>();
            foreach (var data in receiptdetaildatas)
            {
                if (data.SKU_PROPERTY != WorkContextCommon.WMS_OK)
                {
                    // For a line whose SKU_PROPERTY is no longer WMS_OK, this removes its putaway
                    // rows that are still New and were created under an OK property, so the line
                    // keeps no stale suggestions.
                    _repo.BatchDelete<putaway_detail>(
                        q => q.FROM_GUID == data.GUID && q.PT_STATUS_SC == PutawayStatus.New && q.SKU_PROPERTY == WorkContextCommon.WMS_OK);
                    guidlist.Add(data.GUID);
                }
            }
            // Only general-goods lines can get putaway rows. The other lines are flagged as not
            // generated in the loop near the end.
            var putawaydetails = receiptdetaildatas.Where(s => s.SKU_SPEC == RecEipttSkuType.GENERAL_GOODS.ToString()).ToList();
            if (putawaydetails.Any())
            {
                var owhansettiing = CacheMethod.GetSetting("SYS-10008", _order.OWNER_ID, _unity);
                // When the owner's SYS-10008 setting is WMS_YES, lines whose SKU property is not
                // OK are dropped from the candidates.
                if (owhansettiing != null && owhansettiing.VALUE == WorkContextCommon.WMS_YES)
                {
                    putawaydetails = putawaydetails.Where(s => s.SKU_PROPERTY == RecEipttSkuType.SKU_PROPERTY_OK.ToString()).ToList();
                }
                if (putawaydetails.Any())
                {
                    //查询是否上架明细已被生成
                    var curputawaydetails = _repo.GetByQuery<putaway_detail>(q => q.RECEIPT_ID == _order.RECEIPT_ID).ToList();


                    decimal curMaxPp = 0;
                    if (curputawaydetails != null && curputawaydetails.Any())
                    {
                        var putGuids = curputawaydetails.Select(s => s.FROM_GUID).ToList();
                        putawaydetails = putawaydetails.Where(s => !putGuids.Contains(s.GUID)).ToList();
                        // For example, when existing rows have PP 1, 2 and 3, curMaxPp is 3. When
                        // there are no existing rows it stays 0.
                        curMaxPp = curputawaydetails.Max(s => s.PP);
                    }
                    else
                    {
                        curMaxPp = 0;
                    }

                    var addputawaydetail = _inboundFunctiion.GeneratePutawyDetial(putawaydetails, curMaxPp);
                    if (addputawaydetail != null && addputawaydetail.Any())
                    {
                        // Source lines are marked only when at least one row was generated. Every
                        // remaining candidate line gets the AutoGeneratePutawayTask value added to
                        // PROCESS_STATUS.
                        putawaydetails.ForEach(data =>
                        {
                            data.PROCESS_STATUS += ProcessStatus.AutoGeneratePutawayTask;
                            _repo.Update(data);//更新采购单历史
                        });
                        // Quantities are checked before the rows are queued for insert.
                        CommonMethod.CheckQty(addputawaydetail);
                        _unitofWork.DataContext.putaway_detail.AddRange(addputawaydetail);//插入建议项

                        // The rows were queued by AddRange just above, and these are the same
                        // objects, so this change is saved with them at commit.
                        addputawaydetail.ForEach(s => { s.PROCESS_STATUS += ProcessStatus.AutoGeneratePutawayTask; });//设置建议项为自动生成上架单
                        var statuses = addputawaydetail.Select(q => q.PT_STATUS_SC).Distinct().ToList();
                        statuses.AddRange(curputawaydetails.Select(q => q.PT_STATUS_SC).Distinct().ToList());
                        statuses = statuses.Distinct().ToList();
                        // The receipt status combines the new rows and the existing ones. If new
                        // rows are New and an existing row is Completed, there are two distinct
                        // values, so the status becomes Processing. If every row is New, it
                        // becomes New.
                        _order.PT_STATUS_SC = statuses.Count > 1 ? PutawayStatus.Processing : statuses.First();

                        //是否生成上架任务
                        var processor = new Common.Processor.PutawayProcessor(_unity);
                        // The processor is bound to this receipt before it is asked to create
                        // tasks for the new rows only.
                        processor.SetProcessData(_order.RECEIPT_ID, false);
                        processor.AutoGeneratePutawayTask(addputawaydetail);//自动生成上架任务

                    }
                }
            }


            //不生成上架的设置为已处理
            foreach (var receiptdetaildata in receiptdetaildatas.Where(s => s.SKU_SPEC != RecEipttSkuType.GENERAL_GOODS.ToString()).ToList())
            {
                // Lines that are not general goods are marked as not generating putaway, so they
                // count as handled.
                receiptdetaildata.IS_GENERATE_PT = WorkContextCommon.WMS_NO;
                _repo.Update(receiptdetaildata);
            }

            // One commit covers the deletes, line updates, receipt status and inserted rows
            // together. Events are posted afterwards on a scoped task.
            _unitofWork.Commit();
            ScopedTask.Run(p =>
            {
                message.BuildPostEvents();
            });

        }
        /// <summary>
        /// 更新批属性
        /// </summary>
        /// <param name="datas"></param>
        private void UpdateLotAttribute(List<receipt_detail_history> datas)
        {
            var loginuser = UserContext.GetLoginUser();
            var lotIds = datas.Select(s => s.LOT).Distinct().ToList();
            // Only active inbound transactions created by ReceiptAdd for this receipt and these
            // lots are fetched.
            var invs = _repo.GetByQuery<inv_trans>(q => q.TRANS_TYPE == TransType.IN && q.SOURCE_TRANS_TYPE == "ReceiptAdd" && q.STATUS == WorkContextCommon.WMS_OK && q.RECEIPT_ID == _order.RECEIPT_ID && lotIds.Contains(q.FROM_LOT)).ToList();
            if (invs != null && invs.Any())
            {
                foreach (var inv in invs)
                {
                    // First requires every fetched transaction to have a passed line with the same
                    // receipt and lot, and it throws otherwise. Where several lines share the lot,
                    // the first one is used.
                    var recData = datas.First(f => f.RECEIPT_ID == inv.RECEIPT_ID && f.LOT == inv.FROM_LOT);
                    // The received line is passed to Extend together with lotAttrFileds as the
                    // field list, and the updater and time are stamped afterwards.
                    inv.Extend(recData, null, false, null, lotAttrFileds.ToArray());
                    inv.UPDATED_BY = loginuser.UserID;
                    inv.UPDATED_DATE = DateTime.Now;
                    _repo.Update(inv);
                }
            }
            // Lot records are matched on lot alone, not receipt; records with no received line of
            // the same receipt and lot are skipped below.
            var lotmodels = _repo.GetByQuery<lot_attribute>(s => lotIds.Contains(s.LOT)).ToList();
            if (lotmodels != null && lotmodels.Any())
            {
                foreach (var lotmode in lotmodels)
                {
                    var recData = datas.FirstOrDefault(f => f.RECEIPT_ID == lotmode.RECEIPT_ID && f.LOT == lotmode.LOT);
                    if (recData == null)
                    {
                        continue;
                    }
                    lotmode.Extend(recData, null, false, null, lotAttrFileds.ToArray());
                    lotmode.UPDATED_BY = loginuser.UserID;
                    lotmode.UPDATED_DATE = DateTime.Now;
                    _repo.Update(lotmode);
                }
            }

            //生成日志
            lotIds.ForEach(f =>
            {
                // One operation log entry is written for each distinct lot, with the lot appended
                // to the message argument. Nothing in this method commits, so the updates wait for
                // a later commit.
                _incommonmethod.ReceiptOperationNew(_order.RECEIPT_ID, string.Empty, $"InboundInfoService_000245", "{1} {2}", $"InboundInfoService_000246,{f}", _unity, _unitofWork);
            });



        }
        /// <summary>
        /// 设置采购单明细历史扩展明细信息
        /// </summary>
        public void SetReceivingDetailHistoryExtendInfo(ExtendInfoSetting<ReceiptDetailHistoryQueryDTO> receiptDetailHistoryQueryExtendInfo)
        {
            // The setting is kept on the service and applied to the row when
            // SaveReceivingDetailHistory runs.
            _receiptDetailHistoryQueryExtendInfo = receiptDetailHistoryQueryExtendInfo;
        }

        /// <summary>
        /// 设置采购单明细历史查询
        /// </summary>
        public void SetReceivingDetailHistory(receipt_detail_history rdh)
        {
            // This row is the one that SaveReceivingDetailHistory extends, records and updates.
            _rdh = rdh;
        }

        /// <summary>
        /// 根据GUID集合获取采购明细历史
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<receipt_detail_history> GetReceiptDetailHistories(List<string> guids)
        {
            // Rows are matched by GUID. An empty list matches nothing.
            return _repo.GetByQuery<receipt_detail_history>(n => guids.Contains(n.GUID), true, false);
        }

        /// <summary>
        /// 保存采购单历史记录
        /// </summary>
        public void SaveReceivingDetailHistory(ReceiptDetailHistoryQueryDTO receiptDetailHistoryQueryDTO)
        {
            if (_rdh == null)
            {
                // If no row was set beforehand, the call returns without doing anything.
                return;
            }
            if (_receiptDetailHistoryQueryExtendInfo != null)
            {
                // Extend settings are optional. When present, their source, null handling and
                // field list are applied to the stored row.
                _rdh.Extend(_receiptDetailHistoryQueryExtendInfo.Extend, string.Empty, _receiptDetailHistoryQueryExtendInfo.IsNullExtend, null, _receiptDetailHistoryQueryExtendInfo.Fields?.ToArray());
            }
            //记录字段修改痕迹
            if (_dataFieldModify != null)
            {
                // Field changes are recorded before Update, so they reflect the values just
                // extended onto the row.
                _dataFieldModify.RecordFieldModify(_rdh);
            }
            // The update is only queued here. Commit or another committing call saves it.
            _repo.Update(_rdh);
        }

        /// <summary>
        /// 更新入库单推送标志
        /// </summary>
        /// <param name="Id">需要更新的单据ID</param>
        public void UpdateReceiptEdiFlg(List<string> Id)
        {
            // The unit of work commit runs inside an explicit database transaction, so all matched
            // receipts are flagged together or not at all.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var rcs = _repo.GetByQuery<receipt>(s => Id.Contains(s.RECEIPT_ID), true, false);
                rcs.ForEach(data =>
                {
                    data.IS_EDI_SYNC_FLG = WorkContextCommon.WMS_YES;
                    _repo.Update(data);
                });
                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rollEx)
                {
                    // A failed rollback is only logged, so the exception that caused it is the one
                    // thrown.
                    LogEx.LogDebug(rollEx.Message);
                }
                throw ex;
            }
            finally
            {
                // The transaction is disposed on both the success path and the failure path.
                transaction.Dispose();
            }
        }


        /// <summary>
        /// 提交
        /// </summary>
        public void Commit()
        {
            // This saves whatever the repository calls above left pending, for example the update
            // queued by SaveReceivingDetailHistory.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 入库单明细查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        private List<receipt_detail> SearchReceiptDetails(SearchParameters seachParameters)
        {
            // Returns one page of raw detail entities, as described by the search parameters.
            return _repo.GetByPage<receipt_detail>(seachParameters).ToList();
        }

        public List<ReceiptDetailQueryDTO> SearchReceiptDetail(SearchParameters seachParameters)
        {
            // The detail list view is queried and its rows are mapped to query DTOs through the
            // shared query helper.
            return _baseDataEx.GetQueryModeList<v_receipt_detail_list, ReceiptDetailQueryDTO>(seachParameters);
        }

        public List<v_receipt_detail_list> SearchReceiptDetail(SearchParameters seachParameters, string sqlWhere)
        {
            // sqlWhere is passed to the paged query together with the parameters as an extra
            // condition.
            return _repo.GetByPage<v_receipt_detail_list>(seachParameters, sqlWhere).ToList();
        }

        public List<v_receipt_list> SearchReceipt(SearchParameters seachParameters, string sqlWhere)
        {
            return _repo.GetByPage<v_receipt_list>(seachParameters, sqlWhere).ToList();
        }

        public List<string> SearchReceiptIds(SearchParameters seachParameters, string sqlWhere)
        {
            // Only the receipt IDs of the requested page are returned.
            return _repo.GetByPage<v_receipt_list>(seachParameters, sqlWhere).Select(n => n.RECEIPT_ID).ToList();
        }

        public List<string> SearchVReceiptIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search)
        {
            // The dynamic query model filters the receipt list view, and Distinct removes repeated
            // IDs.
            return _repo.GetQueryableByQuery<v_receipt_list>().Where(search).Select(n => n.RECEIPT_ID).Distinct().ToList();
        }

        public List<string> SearchVReceiptDetailIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search)
        {
            // Several detail rows of one receipt yield a single receipt ID because of Distinct.
            return _repo.GetQueryableByQuery<v_receipt_detail_list>().Where(search).Select(n => n.RECEIPT_ID).Distinct().ToList();
        }

        public List<VReceiptDetailListQueryDTO> SearchVReceiptDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search)
        {
            // The view rows are loaded into memory first and then mapped to DTOs as a whole list.
            return WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<VReceiptDetailListQueryDTO>>(_repo.GetQueryableByQuery<v_receipt_detail_list>().Where(search).ToList());
        }

        public List<ReceiptDetailHistoryQueryDTO> SearchReceiptHistory(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<receipt_detail_history, ReceiptDetailHistoryQueryDTO>(seachParameters);
        }

        public List<ReceiptAppointmentDetailQueryDTO> SearchReceiptAppointmentDetail(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<receipt_appointment_detail, ReceiptAppointmentDetailQueryDTO>(seachParameters);
        }

        public List<v_receipt_detail_lpn> SearchVReceiptDetailLpn(SearchParameters seachParameters)
        {
            return _repo.GetByPage<v_receipt_detail_lpn>(seachParameters).ToList();
        }
    }
}
