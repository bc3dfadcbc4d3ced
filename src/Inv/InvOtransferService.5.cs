/*
 * Confirms a whole stock transfer order in one pass. It loads the order's pick rows at status 10
 * and runs the order interception check. For each order line it overlays the line's target values
 * onto each pick's source lot, and it gets or creates the destination lot in a child container. It
 * then queues inventory SQL and transaction records, and moves the line's quantities from
 * allocated to confirmed. After the loop it adds the new entities, runs the queued SQL in batches
 * and commits. It then stamps the confirmer, updates the order status and writes the log, commits
 * again, and sends the transaction records to a background task. It relies on _order, Details,
 * _repo, _unitofWork and _unity already being set for the current order.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebCommon;
using SCM.Contract.RoleManage.Dto;
using SCM.Contract.WebWork.Enum;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Definition;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Def;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.DTO.QueryDTOQuantum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Definition;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Services;
using SCM.WMS7.Service.Services.Api;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移库单服务实现
    /// </summary>
    public partial class InvOtransferService : IIInvOtransferService
    {
        /// <summary>
        /// 移库单整张确认
        /// </summary>
        public void ConfirmMain()
        {
            // The target status is captured once, so that the order status update and the
            // operation log text both use the same value.
            var toConfirmStatus = InvOtransferStatus.Confirmed;
            // Only pick rows whose status code equals 10 are confirmed; rows at any other status
            // are left untouched by this method.
            var pickDetails = _repo.GetByQuery<inv_otransfer_opick_detail>(q => q.OTRANSFER_ID == _order.OTRANSFER_ID && q.OTRANSFER_STATUS_SC == 10);

            // An order with no qualifying pick rows is rejected before anything is read or
            // changed.
            if (pickDetails.Count == 0)
                throw new BusinessException("Inv_000194".ServiceValue());
            #region 订单截停确认检查
            {
                // The interception check runs before any lot, stock or quantity work, so if it
                // throws there is nothing to roll back.
                var im = _unity.Resolve<IOrderInterceptionManager>();
                var provide = _unity.Resolve<IInvOtransferProcessDataProvide>(); //初始化截停数据检查器
                // The provider is given the pick rows before it is attached, so the manager checks
                // this exact set of rows.
                provide.SetProcessData(pickDetails);
                im.Init(Module.OTRANSFER);
                im.SetProvide(provide);
                im.Intercept(_order.OTRANSFER_ID);
            }
            #endregion
            // Grouping by LINE_ID lets each order line be checked and updated once, even when
            // several pick rows belong to it; the per-line total is summed inside the group loop.
            var groupedPickDetails = pickDetails.GroupBy(n => n.LINE_ID);
            var lineIds = groupedPickDetails.Select(n => n.Key).ToArray();

            // Only the lines that have pick rows are kept, so lines without picks keep their
            // status and quantities.
            var details = Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();
            var lotIds = pickDetails.Select(n => n.LOT).Distinct().ToArray();

            // lotAttributes supplies the source values that fill any target attribute left blank
            // on the line; a pick whose lot is missing here makes First throw further down.
            var lotAttributes = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));
            //源批次属性
            var lots = _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT));


            #region 批次生成参数准备
            var skuownerids = pickDetails.Select(s => s.SKU_OWNER_ID).Distinct().ToList();
            var skuids = pickDetails.Select(s => s.SKU_ID).Distinct().ToList();
            //获取料品
            var skulist = _repo.GetByQuery<sku>(q => skuownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID)).ToList();
            //获取料品对应的批次设定
            var lottempldateids = skulist.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
            //批次设定明细
            var lottemplatedetaillist = _repo.GetByQuery<lot_template_detail>(d => lottempldateids.Contains(d.LOT_TEMPLATE_ID)).ToList();
            // The key has the form "owner|sku" and maps to that SKU's lot template detail rows.
            // Dictionary.Add throws if the SKU query returns the same owner and SKU pair twice.
            var skulottempldatedic = new Dictionary<string, List<lot_template_detail>>();
            skulist.ForEach(f =>
            {
                // Every SKU returned by the owner-and-SKU query gets an entry, so a lookup later
                // fails only when a pick's pair was not returned at all.
                skulottempldatedic.Add($"{f.OWNER_ID}|{f.SKU_ID}", lottemplatedetaillist.Where(w => w.LOT_TEMPLATE_ID == f.LOT_TEMPLATE_ID).ToList());
            });

            #endregion

            var record = _unity.Resolve<InvTransRecord>();
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();
            // The upper-cased database type selects which IOutboundSql implementation builds the
            // line update statement.
            var DBTYPE = whConfig.WH_DATABASE_TYPE.ToUpper();

            var newLotAttrs = new List<lot_attribute>();//创建批次
            var newlotkeyAttributes = new List<lot_key_attribute>();//创建keylot
            var invTranList = new List<inv_trans>();
            var invTranSql = new StringBuilder();
            var updateSql = new StringBuilder();
            // The same dictionary is passed to every lot lookup call in the loop, so unit values
            // read once are reused for later picks.
            var Option = new Dictionary<string, string>();//记录配置单位的值 防止每次来都要去缓存拿
            //处理Match的是CONFIRM
            foreach (var detailGroup in groupedPickDetails)
            {
                var lineId = detailGroup.Key;
                var detail = details.FirstOrDefault(n => n.LINE_ID == lineId);
                // A pick row whose line is not in Details stops the confirmation; the message is
                // formatted with the order id and the line id.
                if (detail == null)
                    throw new BusinessException(string.Format("Inv_000195".ServiceValue(), _order.OTRANSFER_ID, lineId));
                try
                {
                    // These line checks run before any pick is changed; if they throw, the catch
                    // below reloads the line and rethrows.
                    CheckDetailAllocatedQty(detail);
                    CheckDetailAllocatedStatus(detail);
                    // qty collects the confirmed quantity of this line's picks and is passed to
                    // the line update statement.
                    var qty = 0M;
                    foreach (var pick in detailGroup)
                    {
                        #region 1.5 分配数量处理
                        // When TO_OTRANSFER_QTY is null or 0 it is derived from OTRANSFER_QTY
                        // times the line's PACK_FACTOR; for example, 3 × 12 gives 36. Any other
                        // value is kept as it is.
                        pick.TO_OTRANSFER_QTY = pick.TO_OTRANSFER_QTY.GetValueOrDefault() == 0 ? pick.OTRANSFER_QTY * detail.PACK_FACTOR : pick.TO_OTRANSFER_QTY;
                        #endregion
                        #region 1.6 创建目的批次明细
                        // confirmDetail is a scratch row that describes the destination lot; it is
                        // built only to feed the lot lookup and is not added to the context here.
                        var confirmDetail = new inv_otransfer_detail();
                        var sourceLot = lotAttributes.First(n => n.LOT == pick.LOT);
                        // For the string attributes, null or an empty string on the line means
                        // "keep the source value", so only a non-empty target value changes the
                        // destination lot.
                        confirmDetail.TO_LOT_ATTR01 = string.IsNullOrEmpty(detail.TO_LOT_ATTR01) ? sourceLot.LOT_ATTR01 : detail.TO_LOT_ATTR01;
                        confirmDetail.TO_LOT_ATTR02 = string.IsNullOrEmpty(detail.TO_LOT_ATTR02) ? sourceLot.LOT_ATTR02 : detail.TO_LOT_ATTR02;
                        confirmDetail.TO_LOT_ATTR03 = string.IsNullOrEmpty(detail.TO_LOT_ATTR03) ? sourceLot.LOT_ATTR03 : detail.TO_LOT_ATTR03;
                        confirmDetail.TO_LOT_ATTR04 = string.IsNullOrEmpty(detail.TO_LOT_ATTR04) ? sourceLot.LOT_ATTR04 : detail.TO_LOT_ATTR04;
                        confirmDetail.TO_LOT_ATTR05 = string.IsNullOrEmpty(detail.TO_LOT_ATTR05) ? sourceLot.LOT_ATTR05 : detail.TO_LOT_ATTR05;
                        confirmDetail.TO_LOT_ATTR06 = string.IsNullOrEmpty(detail.TO_LOT_ATTR06) ? sourceLot.LOT_ATTR06 : detail.TO_LOT_ATTR06;
                        confirmDetail.TO_LOT_ATTR07 = string.IsNullOrEmpty(detail.TO_LOT_ATTR07) ? sourceLot.LOT_ATTR07 : detail.TO_LOT_ATTR07;
                        confirmDetail.TO_LOT_ATTR08 = string.IsNullOrEmpty(detail.TO_LOT_ATTR08) ? sourceLot.LOT_ATTR08 : detail.TO_LOT_ATTR08;
                        confirmDetail.TO_LOT_ATTR09 = string.IsNullOrEmpty(detail.TO_LOT_ATTR09) ? sourceLot.LOT_ATTR09 : detail.TO_LOT_ATTR09;
                        confirmDetail.TO_LOT_ATTR10 = string.IsNullOrEmpty(detail.TO_LOT_ATTR10) ? sourceLot.LOT_ATTR10 : detail.TO_LOT_ATTR10;
                        confirmDetail.TO_LOT_ATTR11 = string.IsNullOrEmpty(detail.TO_LOT_ATTR11) ? sourceLot.LOT_ATTR11 : detail.TO_LOT_ATTR11;
                        confirmDetail.TO_LOT_ATTR12 = string.IsNullOrEmpty(detail.TO_LOT_ATTR12) ? sourceLot.LOT_ATTR12 : detail.TO_LOT_ATTR12;
                        confirmDetail.TO_LOT_ATTR13 = string.IsNullOrEmpty(detail.TO_LOT_ATTR13) ? sourceLot.LOT_ATTR13 : detail.TO_LOT_ATTR13;
                        confirmDetail.TO_LOT_ATTR14 = string.IsNullOrEmpty(detail.TO_LOT_ATTR14) ? sourceLot.LOT_ATTR14 : detail.TO_LOT_ATTR14;
                        confirmDetail.TO_LOT_ATTR15 = string.IsNullOrEmpty(detail.TO_LOT_ATTR15) ? sourceLot.LOT_ATTR15 : detail.TO_LOT_ATTR15;
                        confirmDetail.TO_LOT_ATTR16 = string.IsNullOrEmpty(detail.TO_LOT_ATTR16) ? sourceLot.LOT_ATTR16 : detail.TO_LOT_ATTR16;
                        confirmDetail.TO_LOT_ATTR17 = string.IsNullOrEmpty(detail.TO_LOT_ATTR17) ? sourceLot.LOT_ATTR17 : detail.TO_LOT_ATTR17;
                        confirmDetail.TO_LOT_ATTR18 = string.IsNullOrEmpty(detail.TO_LOT_ATTR18) ? sourceLot.LOT_ATTR18 : detail.TO_LOT_ATTR18;
                        confirmDetail.TO_LOT_ATTR19 = string.IsNullOrEmpty(detail.TO_LOT_ATTR19) ? sourceLot.LOT_ATTR19 : detail.TO_LOT_ATTR19;
                        confirmDetail.TO_LOT_ATTR20 = string.IsNullOrEmpty(detail.TO_LOT_ATTR20) ? sourceLot.LOT_ATTR20 : detail.TO_LOT_ATTR20;
                        confirmDetail.TO_LOT_ATTR21 = string.IsNullOrEmpty(detail.TO_LOT_ATTR21) ? sourceLot.LOT_ATTR21 : detail.TO_LOT_ATTR21;
                        confirmDetail.TO_LOT_ATTR22 = string.IsNullOrEmpty(detail.TO_LOT_ATTR22) ? sourceLot.LOT_ATTR22 : detail.TO_LOT_ATTR22;
                        confirmDetail.TO_LOT_ATTR23 = string.IsNullOrEmpty(detail.TO_LOT_ATTR23) ? sourceLot.LOT_ATTR23 : detail.TO_LOT_ATTR23;
                        confirmDetail.TO_LOT_ATTR24 = string.IsNullOrEmpty(detail.TO_LOT_ATTR24) ? sourceLot.LOT_ATTR24 : detail.TO_LOT_ATTR24;
                        confirmDetail.TO_LOT_ATTR25 = string.IsNullOrEmpty(detail.TO_LOT_ATTR25) ? sourceLot.LOT_ATTR25 : detail.TO_LOT_ATTR25;
                        // For attributes 26 to 30, only null falls back to the source value; any
                        // value that is set, even a default one, overrides it.
                        confirmDetail.TO_LOT_ATTR26 = detail.TO_LOT_ATTR26 == null ? sourceLot.LOT_ATTR26 : detail.TO_LOT_ATTR26;
                        confirmDetail.TO_LOT_ATTR27 = detail.TO_LOT_ATTR27 == null ? sourceLot.LOT_ATTR27 : detail.TO_LOT_ATTR27;
                        confirmDetail.TO_LOT_ATTR28 = detail.TO_LOT_ATTR28 == null ? sourceLot.LOT_ATTR28 : detail.TO_LOT_ATTR28;
                        confirmDetail.TO_LOT_ATTR29 = detail.TO_LOT_ATTR29 == null ? sourceLot.LOT_ATTR29 : detail.TO_LOT_ATTR29;
                        confirmDetail.TO_LOT_ATTR30 = detail.TO_LOT_ATTR30 == null ? sourceLot.LOT_ATTR30 : detail.TO_LOT_ATTR30;
                        //四个特殊字段
                        confirmDetail.TO_FACTORY_CODE = string.IsNullOrEmpty(detail.TO_FACTORY_CODE) ? sourceLot.FACTORY_CODE : detail.TO_FACTORY_CODE;
                        confirmDetail.TO_STORAGE_LOCATION = string.IsNullOrEmpty(detail.TO_STORAGE_LOCATION) ? sourceLot.STORAGE_LOCATION : detail.TO_STORAGE_LOCATION;
                        confirmDetail.TO_EXTERNAL_LOT = string.IsNullOrEmpty(detail.TO_EXTERNAL_LOT) ? sourceLot.EXTERNAL_LOT : detail.TO_EXTERNAL_LOT;
                        confirmDetail.TO_SKU_PROPERTY = string.IsNullOrEmpty(detail.TO_SKU_PROPERTY) ? sourceLot.SKU_PROPERTY : detail.TO_SKU_PROPERTY;
                        // A target date that is null or DateTime.MinValue counts as unset and
                        // falls back to the source lot's date.
                        confirmDetail.TO_PRODUCE_DATE = detail.TO_PRODUCE_DATE == null || detail.TO_PRODUCE_DATE == DateTime.MinValue ? sourceLot.PRODUCE_DATE : detail.TO_PRODUCE_DATE;
                        confirmDetail.TO_EXPIRE_DATE = detail.TO_EXPIRE_DATE == null || detail.TO_EXPIRE_DATE == DateTime.MinValue ? sourceLot.EXPIRE_DATE : detail.TO_EXPIRE_DATE;
                        confirmDetail.OWNER_ID = detail.OWNER_ID;
                        confirmDetail.SKU_OWNER_ID = detail.SKU_OWNER_ID;
                        confirmDetail.SKU_ID = detail.SKU_ID;
                        confirmDetail.TO_OWNER_ID = detail.TO_OWNER_ID;
                        confirmDetail.TO_SKU_OWNER_ID = detail.TO_SKU_OWNER_ID;
                        confirmDetail.TO_SKU_ID = detail.TO_SKU_ID;
                        // The source LOT and KEY_LOT stay on the scratch row, together with the
                        // source and target owner and SKU ids, so the lot lookup sees both sides
                        // of the move.
                        confirmDetail.LOT = pick.LOT;
                        confirmDetail.KEY_LOT = pick.KEY_LOT;
                        confirmDetail.TO_PACK_ID = detail.TO_PACK_ID;

                        #region 创建批次
                        lot_attribute newLot = null;
                        // Lot creation runs in a child container with its own work context, so a
                        // failure there can be reset without discarding the main unit of work.
                        using (var childContainer = UnityTool.GetCreateChildContainer(whConfig))
                        {
                            //获取完整批次
                            var newUnity = childContainer.WorkContext as IWmsWorkContext;
                            try
                            {
                                //获取完整批次完成后得到的完整批次 需要写会明细 和交易
                                var isPassLotKeyCheck = CacheSysSetting.GetSettingValue(_unity, "SYS-10224", _order.OWNER_ID, false) != "N";
                                // The result maps a lot to a set of key lot and flag pairs; only
                                // the first entry is used. The "TO_" prefix and true tell the call
                                // to read the scratch row's target fields.
                                var passLotKeyCheckData = CommonMethod.ZCGetCheckLotAndKeyLot(confirmDetail, sourceLot, skulottempldatedic[$"{pick.SKU_OWNER_ID}|{pick.SKU_ID}"], Option, "TO_", true, whConfig, newUnity, isPassLotKeyCheck);
                                if (passLotKeyCheckData.Keys.Count > 0 && passLotKeyCheckData.First().Key != null)
                                {
                                    // The returned lot is queued for insert after the loop,
                                    // whether it is new or already exists.
                                    newLot = passLotKeyCheckData.First().Key;
                                    newLotAttrs.Add(newLot);
                                    if (passLotKeyCheckData.Values.Any())
                                    {
                                        //生成了keylot
                                        if (passLotKeyCheckData.First().Value.Any() && passLotKeyCheckData.First().Value.First().Value)
                                        {
                                            // A key lot is queued only when its paired flag is
                                            // true, which marks it as newly built.
                                            newlotkeyAttributes.Add(passLotKeyCheckData.First().Value.First().Key);
                                        }
                                    }
                                    else
                                    {
                                        throw new BusinessException("QcProcessService_Check6".ServiceValue());
                                    }
                                }
                                else
                                {
                                    throw new BusinessException("QcProcessService_Check7".ServiceValue());
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors in lot generation are logged and the child unit of work
                                // is reset, but the exception is not rethrown here; the null check
                                // below decides whether to stop.
                                newUnity.Resolve<UnitOfWork<scmwmsContext>>().Reset();
                                LogEx.LogError(ex);
                                CommonMethod.InsertTxt($"批次生成异常,Message，{ex.Message}");
                                CommonMethod.InsertTxt($"批次生成异常,StackTrace，{ex.StackTrace}");
                                CommonMethod.InsertTxt($"批次生成异常,InnerException，{ex.InnerException}");
                            }
                            // Any failure that leaves no lot turns into a business exception,
                            // which the outer catch then handles.
                            if (newLot == null)
                            {
                                throw new BusinessException("QcProcessService_Check7".ServiceValue());
                            }
                            // The pick now points at the destination lot and key lot; the
                            // inventory SQL and the transaction record below both read these
                            // values.
                            pick.TO_KEY_LOT = newLot.KEY_LOT;
                            pick.TO_LOT = newLot.LOT;
                            #endregion
                        #endregion


                            #region 精灵更新目的地批次
                            var spToLots = new SP_INVENTORY_EXECUTE();
                            // First throws if the pick's source lot has no inv_lot row.
                            var lot = lots.First(n => n.LOT == pick.LOT);
                            //讲原批次的交易材积带到新批次
                            spToLots.P_VOLUME = lot.VOLUME;
                            spToLots.P_GROSS_WGT = lot.GROSS_WGT;
                            spToLots.P_NET_WGT = lot.NET_WGT;
                            spToLots.P_UNIT_PRICE = lot.UNIT_PRICE;
                            // The pick's OTRANSFER_QTY is the quantity moved. Statements written
                            // into invTranSql are not run here; they run in one batch after all
                            // lines succeed.
                            record.ExecuteSpInventory(_unitofWork, pick, "inv_otransfer_opick_detail", "Y",
                                                  InvOperationType.TransferConfirm, pick.OTRANSFER_QTY.GetDecValue(),
                                                  null, false, invTranSql);
                            #endregion
                            #region 创建交易记录(目的端)
                            // The record is only added to invTranList here; the whole list is
                            // saved to the context after the loop and later sent on for
                            // notification.
                            record.SaveOtransferInvTrans(_unity, _unitofWork, pick, sourceLot, newLot, User.UserID, 0M, invTranList);
                            #endregion
                            #region 配单状态
                            // Each pick is marked confirmed as soon as its lot and stock work has
                            // been queued.
                            pick.OTRANSFER_STATUS_SC = InvOtransferStatus.Confirmed;
                            // The quantity moves from allocated to confirmed. For example,
                            // allocated 10 and confirmed 0 with a pick of 4 becomes allocated 6
                            // and confirmed 4.
                            detail.OTRANSFER_ALLOCATED_QTY = detail.OTRANSFER_ALLOCATED_QTY - pick.OTRANSFER_QTY;
                            detail.OTRANSFER_CONFIRM_QTY = detail.OTRANSFER_CONFIRM_QTY + pick.OTRANSFER_QTY;
                            #endregion
                            #region 拼接 QTY_MATCH
                            // The .Value read throws if OTRANSFER_QTY is null.
                            qty += pick.OTRANSFER_QTY.Value;
                            #endregion
                        }
                    }
                    #region 统计 QTY_MATCH
                    // The line is fully confirmed only when the confirmed quantity equals the
                    // ordered quantity exactly; for example, 4 of 10 gives PartConfirmed.
                    detail.OTRANSFER_STATUS_SC = detail.OTRANSFER_CONFIRM_QTY == detail.OTRANSFER_QTY
                        ? InvOtransferStatus.Confirmed : InvOtransferStatus.PartConfirmed;
                    // The statement is added to updateSql. A return value other than 1 aborts the
                    // line, which also aborts the whole order.
                    if (WorkContextExtensions.Resolve<IOutboundSql>(_unity, DBTYPE).InvOTransPickUpdateInvOTransferDetail(detail, qty, updateSql) != 1)
                        throw new BusinessException("Inv_000098".ServiceValue());
                    #endregion
                }
                catch (Exception ex)
                {
                    // The line is reloaded from the database to discard its in-memory quantity
                    // changes, and the unit of work is reset before the exception is rethrown. No
                    // line is committed before this point.
                    _repo.Reload(detail);
                    _unitofWork.Reset();
                    LogEx.LogError(ex);
                    CommonMethod.InsertTxt($"明细确认异常，Message，{ex.Message}");
                    CommonMethod.InsertTxt($"明细确认异常，StackTrace，{ex.StackTrace}");
                    CommonMethod.InsertTxt($"明细确认异常，InnerException，{ex.InnerException}");
                    throw ex;
                }
            }

            // New transactions, lots and key lots are added only after every line has succeeded,
            // so one failed line leaves none of them pending.
            if (invTranList.Any())
                _unitofWork.DataContext.inv_trans.AddRange(invTranList);

            if (newLotAttrs.Any())
                _unitofWork.DataContext.lot_attribute.AddRange(newLotAttrs);
            if (newlotkeyAttributes.Any())
                _unitofWork.DataContext.lot_key_attribute.AddRange(newlotkeyAttributes);

            // Queued statements are split on ';'. More than 500 go out in chunks of 500 rejoined
            // with ';', with each statement passed through SpecStrMethod. For example, 1200
            // statements run as 500, 500 and 200; with exactly 1000, the third chunk is empty and
            // the loop stops.
            if (updateSql.Length > 0)
            {
                var list = new List<string>();
                var listRav = updateSql.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (listRav.Count > 500)
                {
                    int i = 0;
                    while (true)
                    {
                        var listtemp = listRav.Skip(i * 500).Take(500).ToList();
                        if (listtemp.Count == 0)
                        {
                            break;
                        }
                        var sqlstr = string.Join(";", listtemp.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        list.Add(sqlstr);
                        if (listtemp.Count < 500)
                        {
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    // With 500 statements or fewer, SpecStrMethod is applied to the whole text
                    // once, and each statement then runs as its own command.
                    var listtemp = CommonMethod.SpecStrMethod(updateSql.ToString()).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    list.AddRange(listtemp);
                }
                list.ForEach(f =>
                {
                    // The line update statements run before the inventory statements, in the order
                    // they were queued, through the same context that holds the added entities.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
            }
            // The inventory statements queued by ExecuteSpInventory are batched with the same
            // 500-statement rule as the line updates.
            if (invTranSql.Length > 0)
            {
                var list = new List<string>();
                var listRav = invTranSql.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (listRav.Count > 500)
                {
                    int i = 0;
                    while (true)
                    {
                        var listtemp = listRav.Skip(i * 500).Take(500).ToList();
                        if (listtemp.Count == 0)
                        {
                            break;
                        }
                        var sqlstr = string.Join(";", listtemp.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        list.Add(sqlstr);
                        if (listtemp.Count < 500)
                        {
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    var listtemp = CommonMethod.SpecStrMethod(invTranSql.ToString()).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    list.AddRange(listtemp);
                }
                list.ForEach(f =>
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
            }

            // The first commit saves the lot, stock and line work before the order header is
            // stamped and its status changed.
            _unitofWork.Commit();
            _order.OTRANSFER_CONFIRM_BY = User.UserID;
            _order.OTRANSFER_CONFIRM_DATE = DateTime.Now;

            #region 更新单据状态

            // The order status is set to the value captured at the start, after the line
            // quantities have been saved.
            UpdateOrderStatus(toConfirmStatus);

            #endregion

            #region 日志

            // The log text is the display name of the target status, wrapped in # marks.
            var enumTermDescription = _sysCode.GetDetailName(toConfirmStatus.ToString());
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                OperationLog = $"#{enumTermDescription}#"
            });

            #endregion
            // The second commit saves the confirmer, the confirm time, the order status and the
            // log entry.
            _unitofWork.Commit();
            if (invTranList.Any())
            {
                // The TaskContext is created on the calling thread and applied inside the task
                // with SetTaskContext.
                TaskContext tkContext = new TaskContext();

                // Notification runs on a background task only after both commits. It uses its own
                // child container built from _whModel instead of the caller's _unity, and the
                // records it sends are the same invTranList entries saved above.
                ScopedTask.Run(taskUnity =>
                    {
                        tkContext.SetTaskContext();
                        using (var childContainer = UnityTool.GetCreateChildContainer(_whModel))
                        {
                            var newUnity = childContainer.WorkContext as IWmsWorkContext;
                            newUnity.Resolve<InvTransRecord>().Notify(newUnity, invTranList.ToArray());
                        }
                    });
            }
        }

    }
}
