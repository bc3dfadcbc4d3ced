/*
 * Completes assembly and value-added-service (VAS) work for the serials scanned on one LPN,
 * splitting the work by lot. ExeAssemblyOrderByLpn groups the LPN's inv_serial rows by produce
 * date, external lot and LOT_ATTR13. It pairs each group with a lot already picked for the BOM
 * component flagged IS_INHERIT_LOT, or else with a pooled "NOTLOTID" bucket. It then creates and
 * executes one assembly detail set per pair inside a single transaction. vasPickFinishD groups the
 * serials the same way and calls FinishConfirm once per group that matches a picked
 * vas_pick_detail, then once more for all unmatched units, overwriting the caller's request DTO
 * before each call.
 */
using AutoMapper.Configuration;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications.Common;
using Quantum.FrameWorkCore.AspNetCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CustomExtension.BarCode128;
using Quantum.FrameWorkCore.CustomExtension.PDFTools;
using Quantum.FrameWorkCore.DalFactory;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.Query;
using Quantum.FrameWorkCore.Report;
using Quantum.FrameWorkCore.Report.Model;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.Startup;
using Quantum.FrameWorkCore.Transaction;
using Quantum.Framework;
using SCM.Contract.ConvertValue.FluentConvertValue;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.App.Activity;
using SCM.WMS7.DTO.App.Common;
using SCM.WMS7.DTO.App.Inbound;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Configration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Sharing;
using SCM.WMS7.DTO.Tip;
using SCM.WMS7.DTO.TmsWMS;
using SCM.WMS7.DTO.VasModel;
using SCM.WMS7.Model.Extension;
using SCM.WMS7.Model.InternalModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Batch;
using SCM.WMS7.Service.Common.Batch.Allotment;
using SCM.WMS7.Service.Common.Batch.Allotment.Impl;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.Invtran;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateLot.Customized;
using SCM.WMS7.Service.Common.Processor.Interface;
using SCM.WMS7.Service.Computation;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using LotAttributeDTO = SCM.WMS7.DTO.Query.LotAttributeDTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息实现接口
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Relies on receiveds having at least one element, because receiveds[0] supplies both the
        /// fallback LPN and the per-lot assembly quantity. It also relies on the BOM having a
        /// detail with IS_INHERIT_LOT == "Y", because inheritLotBomDetail is dereferenced without a
        /// null check.
        /// </summary>
        public void ExeAssemblyOrderByLpn(string assemblyId, List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lotAttr, string fromLpnId)
        {
            var serivce = unity.Resolve<IAssemblyService>();
            // The transaction is opened before any reads, is committed only after ExeAssemblyOrder
            // and the additional process succeed, and is rolled back on any exception.
            var transact = _unitofWork.DataContext.Database.BeginTransaction();
            var _crud = unity.Resolve<CrudRepositoryBase>();
            try
            {
                // Set on the resolved service instance before CreatedAssemblyDetail and
                // ExeAssemblyOrder are called on that same instance.
                serivce.CanPartAssembly = true;

                // A non-blank fromLpnId takes priority; otherwise the LPN of the first received
                // line is used.
                string lpnid = !string.IsNullOrWhiteSpace(fromLpnId) ? fromLpnId : receiveds[0].LPN_ID;
                var assorder = _crud.Get<assembly_order>(s => s.ASSEMBLY_ID == assemblyId);
                // Only serials on this LPN whose RECEIPT_ID equals the assembly id are counted, so
                // each serial contributes one unit to its group's QTY.
                List<inv_serial> serial = _crud.GetByQuery<inv_serial>(s => s.LPN_ID == lpnid && s.RECEIPT_ID == assemblyId);
                List<assembly_bom_detail> BomDetails = _crud.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == assemblyId);
                //有继承lot的组装部件
                var inheritLotBomDetail = BomDetails.FirstOrDefault(n => n.IS_INHERIT_LOT == "Y");
                // 有继承lot的部件 是按照不同的lot 按照数量进行LOT重载新生成的
                List<InvSerialGrpQrQueryDTO> serils = serial.GroupBy(g => new { g.PRODUCE_DATE, g.EXTERNAL_LOT, g.LOT_ATTR13 }).Select(s =>
                        new InvSerialGrpQrQueryDTO()
                        {
                            PRODUCE_DATE = s.Key.PRODUCE_DATE,
                            EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                            LOT_ATTR13 = s.Key.LOT_ATTR13,
                            QTY = s.Count()
                        }).ToList();

                // Pick details are limited to the inheriting component's SKU and ordered by
                // ASSEMBLY_PICK_ID. Only their LOT values are used below, to test whether a lot
                // was picked.
                List<assembly_pick_detail> assembly_pick_details = _crud.GetByQuery<assembly_pick_detail>(s => s.ASSEMBLY_ID == assemblyId && s.SKU_ID == inheritLotBomDetail.SKU_ID).OrderBy(n => n.ASSEMBLY_PICK_ID).ToList();

                //按照相同的lot号进行测试装配明细 --由于组装的sn是根据lot分组的，但组装时，对应的lot可能会在拣货阶段被分成多个，此时需要分别进行组装，由于每条拣货记录的lot可能已经有对应组装记录的sn 进行更新了，所以如果对较早的拣货记录进行组装检查时，可能会分到部分sn,
                Dictionary<string, decimal> lotPairs = new Dictionary<string, decimal>();
                // Sentinel key that pools every serial group that cannot be tied to a picked lot.
                string nlot = "NOTLOTID";
                foreach (var item in serils)
                {
                    // For example, a group of 5 serials whose full attributes match lot L1, where
                    // L1 appears in the pick details, adds 5 to lotPairs["L1"]. qty then drops to
                    // 0, so the later passes skip that group.
                    decimal qty = item.QTY;//记录扣减产品
                                           //LOT
                    var lotinfo = _crud.GetByQuery<lot_attribute>(n => n.OWNER_ID == assorder.OWNER_ID && n.SKU_ID == inheritLotBomDetail.SKU_ID && n.PRODUCE_DATE == item.PRODUCE_DATE && n.EXTERNAL_LOT == item.EXTERNAL_LOT && n.LOT_ATTR13 == item.LOT_ATTR13).ToList();
                    if (!lotinfo.IsEmpty())
                    {
                        var lotIds = lotinfo.Select(s => s.LOT).Distinct().ToList();
                        var pick = assembly_pick_details.Where(s => lotIds.Contains(s.LOT)).ToList();
                        if (!pick.IsEmpty())
                        {
                            // When several lots match, the whole group quantity goes to the first
                            // distinct lot id, not to each matching lot.
                            if (lotPairs.ContainsKey(lotIds[0]))
                            { lotPairs[lotIds[0]] += item.QTY; }
                            else
                            { lotPairs.Add(lotIds[0], item.QTY); }//将组装指定的对应组装任务的LOT Qty配对。
                            qty = 0;//计算有效的lot，将原本需要增加NOLOT的数量清空
                        }
                    }

                    //部分分次组装时 不完整的lot 则会进行切割 转成  NOTLOTID 
                    #region balanced
                    if (qty > 0)
                    {
                        // The second pass drops LOT_ATTR13 from the filter, so a group can still
                        // attach to a picked lot that shares its produce date and external lot.
                        var lotinfos = _crud.GetByQuery<lot_attribute>(n => n.OWNER_ID == assorder.OWNER_ID && n.SKU_ID == inheritLotBomDetail.SKU_ID && n.PRODUCE_DATE == item.PRODUCE_DATE && n.EXTERNAL_LOT == item.EXTERNAL_LOT).ToList();
                        if (!lotinfos.IsEmpty())
                        {
                            var lotIds = lotinfos.Select(s => s.LOT).Distinct().ToList();
                            var pick = assembly_pick_details.Where(s => lotIds.Contains(s.LOT)).ToList();
                            if (!pick.IsEmpty())
                            {
                                if (lotPairs.ContainsKey(lotIds[0]))
                                { lotPairs[lotIds[0]] += item.QTY; }
                                else
                                { lotPairs.Add(lotIds[0], item.QTY); }//将组装指定的对应组装任务的LOT Qty配对。
                                qty = 0;//计算有效的lot，将原本需要增加NOLOT的数量清空
                            }
                        }
                    }
                    #endregion

                    //需要分离成NOLOT
                    if (qty > 0)
                    {
                        // The else branch adds item.QTY once. Unmatched groups accumulate under
                        // the sentinel, for example 2 + 3 gives NOTLOTID = 5.
                        if (!lotPairs.ContainsKey(nlot))
                        { lotPairs.Add(nlot, item.QTY); }
                        else
                        { lotPairs[nlot] = lotPairs[nlot] += item.QTY; }
                        qty = 0;
                    }
                }

                // The lot-generation strategy must be set before CreatedAssemblyDetail runs, so
                // that the details created below use it.
                serivce.SetGenerateLot(new FirstMainConponentAssemblyOrderToGenerateLot(unity, serivce));

                //检查是否需要配对组装
                List<assembly_detail> assemblies = new List<assembly_detail>();

                foreach (var item in lotPairs)
                {
                    // The NOTLOTID bucket keeps the caller's lotAttr. Each real lot replaces it
                    // with that lot's own attributes, mapped from its lot_attribute row.
                    LotAttributeEditDTO pairLotAttr = lotAttr;
                    //有对应的测试组装任务
                    if (item.Key != nlot)
                    {
                        var lotEdit = _crud.GetByQuery<lot_attribute>(s => s.LOT == item.Key).First();
                        pairLotAttr = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeEditDTO>(lotEdit);
                    }
                    // The first received line's ASSEMBLY_QTY is overwritten for every pair. For
                    // example, with {L1: 3, NOTLOTID: 2}, CreatedAssemblyDetail is called with 3
                    // and then with 2, and the caller's DTO is left holding 2.
                    receiveds[0].ASSEMBLY_QTY = item.Value;
                    var assembly = serivce.CreatedAssemblyDetail(assemblyId, receiveds, pairLotAttr);
                    assemblies.AddRange(assembly);
                }
                // Execution happens once, with the line ids from all pairs together, after every
                // detail has been created.
                serivce.ExeAssemblyOrder(assemblyId, assemblies.Select(n => n.LINE_ID).ToList());
                // Passes the first received line's LPN_ID, not fromLpnId, and is skipped when
                // additionalProcess is null.
                additionalProcess?.Exceute(receiveds != null ? receiveds.First().LPN_ID : null);//组装最后一次组装完成 给标箱上加色标
                transact.Commit();
            }
            catch (Exception lg)
            {
                transact.Rollback();
                throw lg;
            }
            finally
            {
                // Runs after either the commit or the rollback, so the transaction is always
                // disposed.
                transact?.Dispose();
            }
        }

        /// <summary>
        /// 增值完成
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="received"></param>
        /// <param name="_crud"></param>
        /// <param name="fromLpnId"></param>
        /// <returns></returns>
        public List<vas_finish_detail> vasPickFinishD(string vasOrderId, VasOrderReceivedReqeustDTO received, IVasOrderService sevice, CrudRepositoryBase _crud, string fromLpnId = null)
        {

            // The capacity of 4 is only an initial size. The list collects the results of every
            // FinishConfirm call in call order.
            List<vas_finish_detail> details = new List<vas_finish_detail>(4);
            // Same LPN fallback as in assembly: a non-blank fromLpnId wins over received.LPN_ID.
            string lpnid = !string.IsNullOrWhiteSpace(fromLpnId) ? fromLpnId : received.LPN_ID;
            var serial =
            _crud.GetByQuery<Model.Models.inv_serial>(s => s.LPN_ID == lpnid && s.RECEIPT_ID == vasOrderId).GroupBy(g => new { g.PRODUCE_DATE, g.EXTERNAL_LOT, g.LOT_ATTR13 }).Select(s =>
            new InvSerialGrpQrQueryDTO()
            {
                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                LOT_ATTR13 = s.Key.LOT_ATTR13,
                QTY = s.Count()
            }).ToList();
            // Only pick rows in these statuses with PICKED_QTY > 0 can match a serial group. They
            // are loaded once and then filtered in memory for each group.
            int[] pickStatus = new int[]
            {
                 VasStatus.Picked,VasStatus.PartVas,VasStatus.PartPicked
            };
            List<vas_pick_detail> vasorder = _crud.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.SKU_ID == received.SKU_ID && pickStatus.Contains(q.VAS_STATUS_SC) && q.PICKED_QTY > 0);
            List<string> vasPickIds = new List<string>();
            // Total units from groups that matched no picked lot in either pass; they are
            // confirmed together at the end.
            decimal noqty = 0;
            foreach (var item in serial)
            {
                decimal qty = item.QTY;
                //根据LOT属性 检查进行组发货
                LotAttributeDTO lotinfos = new LotAttributeDTO()
                {
                    EXTERNAL_LOT = item.EXTERNAL_LOT,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    SKU_PROPERTY = "OK"
                };
                var exp = new DefaultLambdaExpression<vas_pick_detail>();
                // The lot DTO is mapped to a vas_pick_detail, from which a predicate is built.
                // When HasExpression is false, this pass is skipped and the group falls through to
                // the second attempt.
                exp.Build(WmsAutoMapper.Mapper.Map<LotAttributeDTO, vas_pick_detail>(lotinfos));

                if (exp.HasExpression())
                {
                    var list =
                      vasorder.Where(exp.GetExpression().Compile()).Where(n => n.LOT.IsNotEmpty()).ToList();
                    if (!list.IsEmpty())
                    {
                        // The same received instance is mutated before each FinishConfirm call, so
                        // its quantity and lot info always describe the current group.
                        received.VASED_QTY = qty;
                        received.LotInfo = new LotAttributeDTO()
                        {
                            EXTERNAL_LOT = item.EXTERNAL_LOT,
                            PRODUCE_DATE = item.PRODUCE_DATE,
                            LOT_ATTR13 = item.LOT_ATTR13,
                            SKU_PROPERTY = "OK"
                        };
                        var details_ = sevice.FinishConfirm(vasOrderId, received);
                        details.AddRange(details_);
                        vasPickIds.AddRange(list.Select(q => q.VAS_PICK_GUID).Distinct());
                        qty = 0;
                    }

                }


                //没有获得的LOT信息为空 需要重新拆分LOT 后再增加一次
                if (qty > 0)
                {
                    // The retry leaves out LOT_ATTR13, so a group can still match a picked row
                    // with the same produce date and external lot.
                    LotAttributeDTO lotinfo = new LotAttributeDTO()
                    {
                        EXTERNAL_LOT = item.EXTERNAL_LOT,
                        PRODUCE_DATE = item.PRODUCE_DATE,

                        SKU_PROPERTY = "OK"
                    };
                    var exp1 = new DefaultLambdaExpression<vas_pick_detail>();
                    exp1.Build(WmsAutoMapper.Mapper.Map<LotAttributeDTO, vas_pick_detail>(lotinfo));

                    if (exp1.HasExpression())
                    {
                        var list =
                          vasorder.Where(exp1.GetExpression().Compile()).Where(n => n.LOT.IsNotEmpty())
                          .ToList();
                        if (!list.IsEmpty())
                        {
                            received.VASED_QTY = qty;
                            received.LotInfo = new LotAttributeDTO()
                            {
                                EXTERNAL_LOT = item.EXTERNAL_LOT,
                                PRODUCE_DATE = item.PRODUCE_DATE,

                                SKU_PROPERTY = "OK"
                            };
                            var details_ = sevice.FinishConfirm(vasOrderId, received);
                            details.AddRange(details_);
                            vasPickIds.AddRange(list.Select(q => q.VAS_PICK_GUID).Distinct());
                            qty = 0;
                        }
                    }
                }

                // For example, groups of 4 (matched), 3 and 2 (both unmatched) give one
                // FinishConfirm for 4 during the loop, then one final call for 5.
                if (qty > 0)
                { noqty += qty; }
            }
            if (noqty > 0)
            {
                // The final call carries only SKU_PROPERTY "OK" as lot info, with no produce date
                // or external lot.
                received.VASED_QTY = noqty;
                received.LotInfo = new LotAttributeDTO()
                {
                    SKU_PROPERTY = "OK"
                };
                var details1 = sevice.FinishConfirm(vasOrderId, received);
                details.AddRange(details1);
                noqty = 0;
            }
            // Empty when the LPN has no serials for this order, because the loop does nothing and
            // noqty stays 0.
            return details;
        }
    }
}
