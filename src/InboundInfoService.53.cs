/*
 * Records one manual palletizing entry for a receipt line and reports the result as a message
 * string, where an empty string means success. SaveManualPalletized reads the receipt, its process
 * flags and the detail line, and collects validation messages. It resolves a palletized rule from
 * the SKU or the owner, then builds a receipt_detail_lpn row that takes values from the lot row,
 * the detail row and the incoming DTO, and fills generated LPN, case or other IDs. Inside one
 * database transaction it upserts the LPN, inserts the row, updates the detail line and logs the
 * operation. Afterwards it advances the receipt's process status in a separate container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.TMService.IService;
using SCM.WMS7.Service.Rpt.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IMService.IService;
using SCM.Mobile.StandardLib.WCFExtensions;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.Exceptions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// InboundInfoService的服务实现
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 托盘化
        /// </summary>
        /// <param name="wh">仓库信息</param>
        /// <returns></returns>
        public string SaveManualPalletized(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO, string id,WHConfigQueryDTO wh = null
          , string isCheckFlow = "Y", string api = "N", string ischeckLpn = "N",  string isChechStstus = "Y")
        {
                string strValidMsg = string.Empty;
                receipt receiptmodel = new receipt();
                decimal lineid = 0;
                receipt_detail receiptDetailmodel = new receipt_detail();
                // wh is passed by ref, and every later call that takes wh uses this same variable:
                // the sequence generators, the database-type lookup and the nested containers.
                using (var wcs = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var wmsWorkContext = wcs.WorkContext as IWmsWorkContext;
                    var skucrud = wmsWorkContext.Resolve<CrudRepository<sku>>();//sku CRUD方法
                    var packcrud = wmsWorkContext.Resolve<CrudRepository<pack>>();//包装 CRUD方法
                    var packdetailcrud = wmsWorkContext.Resolve<CrudRepository<pack_detail>>();//包装明细 CRUD方法
                    var recedcrud = wmsWorkContext.Resolve<CrudRepository<receipt>>();//收货 CRUD方法
                    var receddlcrud = wmsWorkContext.Resolve<CrudRepository<receipt_detail>>();//收货明细 CRUD方法
                    var receddllotcrud = wmsWorkContext.Resolve<CrudRepository<receipt_detail_lot>>();//收货明细 CRUD方法
                    var receproccrud = wmsWorkContext.Resolve<CrudRepository<receipt_process>>(); //收货状态控制表 CRUD方法
                    var palrulecrud = wmsWorkContext.Resolve<CrudRepository<palletized_rule>>(); //托盘化规则 CRUD方法
                    var ownercrud = wmsWorkContext.Resolve<CrudRepository<owner>>();//货主 CRUD方法
                    var uow = wmsWorkContext.Resolve<WMSUnitOfWork>(); //工作单元
                    var icm = wmsWorkContext.Resolve<InboundCommonMethod>();//收货公用类
                    var inboundfunction = wmsWorkContext.Resolve<InboundFunction>();
                    var lpncrud = wmsWorkContext.Resolve<CrudRepository<lpn>>();//系统托盘 CRUD方法
                    var nextnumCrud = wmsWorkContext.Resolve<NextNumGenService>();
                    var wmsCrudRepository = wmsWorkContext.Resolve<WMSCrudRepository>();//查询结构优化特有的接口方法
                    #region 获取订单和订单明细行的模型
                    receiptmodel = new receipt();
                    // A missing receipt returns a single message at once, because the later checks
                    // read fields of receiptmodel.
                    receiptmodel = recedcrud.GetByID(id);

                    if (receiptmodel == null)
                    {
                        return C.R("订单不存在或已删除");
                    }

                    //检查是否需要托盘化 
                    receipt_process ss = new receipt_process();
                    // The receipt_process row shares the receipt's id and holds the per-receipt
                    // flags used below: whether palletizing is enabled and whether an arrival step
                    // is required.
                    ss = receproccrud.GetByID(id);
                    if (!ss.IS_RECEIPT_PALLETIZED.Equals("Y"))
                    {
                        strValidMsg += C.R("InboundInfoService_000153") + ";";
                    }

                    // The flow check runs only when isCheckFlow is "Y", and the status check also
                    // needs isChechStstus to be "Y". Any exception it throws becomes a message
                    // rather than stopping the method.
                    if (isCheckFlow.Equals("Y"))
                    {
                        try
                        {
                            if (isChechStstus.Equals("Y"))
                            {
                                inboundfunction.CheckReceiptStatus(wmsWorkContext, receiptmodel.RECEIPT_ID, ReceiptStep.Palletized, false, null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            strValidMsg += ex.Message;
                        }

                    }
                    //检查是否容许出相应的单据
                    if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New) && ss.IS_RECEIPT_ARRIVAL.Equals("Y"))
                    {
                        strValidMsg += C.R("InboundInfoService_000156") + ";";
                    }

                    palletized_rule palule = null;

                    //获取收货明细行数据 
                    lineid = Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID);
                    receiptDetailmodel = uow.DataContext.receipt_detail.AsNoTracking()
                        .FirstOrDefault(w => w.RECEIPT_ID == id && w.LINE_ID == lineid);


                    if (receiptDetailmodel == null)
                    {
                        return C.R("InboundInfoService_000184") + ";";
                    }
                    //检查传入的数据正确性
                    if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.OWNER_ID) && receiptDetailmodel.OWNER_ID != receiptdetailLpnEditDTO.OWNER_ID)
                    {
                        strValidMsg += C.R("InboundInfoService_000185") + ";";
                    }
                    if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_OWNER_ID) && receiptDetailmodel.SKU_OWNER_ID != receiptdetailLpnEditDTO.SKU_OWNER_ID)
                    {
                        strValidMsg += C.R("InboundInfoService_000186") + ";";
                    }
                    if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_ID) && receiptDetailmodel.SKU_ID != receiptdetailLpnEditDTO.SKU_ID)
                    {
                        strValidMsg += C.R("InboundInfoService_000187") + ";";
                    }

                    if (!string.IsNullOrEmpty(strValidMsg))
                    {
                        return strValidMsg;
                    }
                    //##收货明细行数据获取结束##
                    #endregion

                    #region 获取托盘化规则及明细中的物品包装信息
                    //获取规则 
                    var skuInfo = CommonMethod.GetSku(wmsWorkContext, receiptDetailmodel.SKU_OWNER_ID, receiptDetailmodel.SKU_ID);

                    // Rule lookup order: the SKU's cached rule comes first, and the owner's rule
                    // is the fallback. palule stays null when neither defines one, and null means
                    // no IDs are generated.
                    sku_rule skuRule = CacheMethod.GetSkuRule(receiptDetailmodel.SKU_OWNER_ID, receiptDetailmodel.SKU_ID, wmsWorkContext);
                    if (skuRule != null && !string.IsNullOrEmpty(skuRule.PALLETIZED_RULE_ID))
                    {
                        palule = palrulecrud.GetByID(skuRule.PALLETIZED_RULE_ID);
                    }
                    if (palule == null)
                    {
                        //取物品规则为空或没有托盘化规则,再取货主规则
                        owner owningParty = ownercrud.GetByID(receiptmodel.OWNER_ID);
                        if (owningParty != null && !string.IsNullOrEmpty(owningParty.PALLETIZED_RULE_ID))
                        {
                            palule = palrulecrud.GetByID(owningParty.PALLETIZED_RULE_ID);
                        }
                    }
                    #endregion

                    #region 托盘化数据操作
                    using (var tran = uow.DataContext.Database.BeginTransaction())
                    {
                      try
                      {
                        pack_detail packLEV1 = packdetailcrud.GetByID(receiptDetailmodel.PACK_ID, "1"); //获取第一级包装模型
                        //创建托盘化明细
                        receipt_detail_lpn palletizeddeatil = null;
                        var receiptdllot = receddllotcrud.GetByID(id, Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID));
                        if (receiptdllot != null)
                        {
                            // The lot row, then the detail row, then the incoming DTO are mapped
                            // onto the same target in that order. With a lot row present, the
                            // target starts as that mapped copy instead of a fresh object.
                            palletizeddeatil = CommonMethod.MapData(receiptdllot, new receipt_detail_lpn());
                        }
                        palletizeddeatil = CommonMethod.MapData(receiptDetailmodel, null == palletizeddeatil ? new receipt_detail_lpn() : palletizeddeatil);
                        palletizeddeatil = CommonMethod.MapData(receiptdetailLpnEditDTO, palletizeddeatil);
                        var nextLpnID = "";
                        var nextCaseID = "";
                        var systemGenNextLpnCaseID = "";
                        // A PALLETIZED_FIELD_SC of exactly "LPN_ID/CASE_ID" selects the combined
                        // mode, which draws two separate sequence numbers.
                        var isLpnCaseID = palule != null && palule.PALLETIZED_FIELD_SC.Equals("LPN_ID/CASE_ID");
                        #region 处理LPN ID, CASE ID
                        // IDs are generated only when the DTO supplied no LPN_ID. Otherwise all
                        // generated values stay "", and empty CASE_ID or OTHER_ID fields are then
                        // filled with "".
                        if (CommonMethod.CheckIsNull(palletizeddeatil.LPN_ID))
                        {
                            if (isLpnCaseID)
                            {
                                // Each half of the rule value is the sequence key:
                                // "LPN_ID/CASE_ID" gives one number from "LPN_ID" and one from
                                // "CASE_ID".
                                var splitArray = palule.PALLETIZED_FIELD_SC.Split('/').ToList();
                                nextLpnID = nextnumCrud.GenNextNumStr(splitArray[0], wh);
                                nextCaseID = nextnumCrud.GenNextNumStr(splitArray[1], wh);
                            }
                            else
                            {
                                // With no rule, or a rule of "N/A", nothing is generated. Any
                                // other value is itself used as the sequence key for one number.
                                systemGenNextLpnCaseID = (null == palule || palule.PALLETIZED_FIELD_SC.Equals("N/A")) ? "" :
                                  nextnumCrud.GenNextNumStr(palule.PALLETIZED_FIELD_SC, wh);
                            }
                        }
                        #region LOTATTR整理
                        //初始化数据
                        CommonMethod.SetLotAttrDefault(wmsWorkContext, palletizeddeatil, "IN",
                            palletizeddeatil.SKU_OWNER_ID, palletizeddeatil.OWNER_ID, palletizeddeatil.SKU_ID);
                        #endregion

                        #endregion
                        // The DTO's quantity and line id replace whatever the earlier mappings put
                        // in these fields.
                        palletizeddeatil.PALLETIZED_QTY = receiptdetailLpnEditDTO.PALLETIZED_QTY;
                        palletizeddeatil.LINE_ID = receiptdetailLpnEditDTO.LINE_ID;
                        decimal dtdecTemp = 0;
                        // An empty LINE_ID, or one that parses to zero ("0" or "0.00"), gets a new
                        // number from the "RECEIPT_DETAIL_LPN" sequence. A value such as "5" is
                        // kept.
                        palletizeddeatil.LINE_ID = string.IsNullOrEmpty(palletizeddeatil.LINE_ID) || (decimal.TryParse(palletizeddeatil.LINE_ID, out dtdecTemp) && dtdecTemp == 0) ?
                          nextnumCrud.GenNextNumStr("RECEIPT_DETAIL_LPN", wh) : palletizeddeatil.LINE_ID;
                        // The final line id is written back into the caller's DTO, so the caller
                        // can see the generated value.
                        receiptdetailLpnEditDTO.LINE_ID = palletizeddeatil.LINE_ID;
                        palletizeddeatil.LPN_ID = CommonMethod.CheckIsNull(palletizeddeatil.LPN_ID) ?
                          (null != palule && palule.PALLETIZED_FIELD_SC.Equals("LPN_ID")) ? systemGenNextLpnCaseID : "" : palletizeddeatil.LPN_ID;
                        palletizeddeatil.CASE_ID = CommonMethod.CheckIsNull(palletizeddeatil.CASE_ID) ?
                        (null != palule && palule.PALLETIZED_FIELD_SC.Equals("CASE_ID")) ? systemGenNextLpnCaseID : "" : palletizeddeatil.CASE_ID;
                        if (isLpnCaseID)
                        {
                            // Only the combined mode passes the separately generated LPN and case
                            // numbers on to SetNextLpnCaseId.
                            SetNextLpnCaseId(palletizeddeatil, systemGenNextLpnCaseID, nextLpnID, nextCaseID);
                        }
                        palletizeddeatil.OTHER_ID = CommonMethod.CheckIsNull(palletizeddeatil.OTHER_ID) ?
                        (null != palule && !palule.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !palule.PALLETIZED_FIELD_SC.Equals("LPN_ID")) ? systemGenNextLpnCaseID : "" : palletizeddeatil.OTHER_ID;
                        // The new row starts as not yet received.
                        palletizeddeatil.IS_RECEIVED = "N"; //收货标识初始化
                        // Pack, pack quantity and UOM fall back to the detail line's values when
                        // empty. For PACK_QTY, both null and 0 count as empty.
                        palletizeddeatil.PACK_ID = string.IsNullOrEmpty(palletizeddeatil.PACK_ID) ?
                          receiptDetailmodel.PACK_ID : palletizeddeatil.PACK_ID;
                        palletizeddeatil.PACK_QTY = (palletizeddeatil.PACK_QTY == null || palletizeddeatil.PACK_QTY == 0) ?
                          receiptDetailmodel.PACK_QTY : palletizeddeatil.PACK_QTY;
                        palletizeddeatil.UOM_ID = string.IsNullOrEmpty(palletizeddeatil.UOM_ID) ? receiptDetailmodel.UOM_ID : palletizeddeatil.UOM_ID;
                        
                        //计算重量差
                        decimal actualWeight = 0;
                        // LOT_ATTR03 is read as an actual weight when it parses as a decimal. For
                        // example, "105.5" with PALLETIZED_QTY 100 gives a WEIGHT_DIFFERENCE of
                        // 5.5. Text that does not parse leaves the field untouched.
                        if (!string.IsNullOrEmpty(palletizeddeatil.LOT_ATTR03) && decimal.TryParse(palletizeddeatil.LOT_ATTR03, out actualWeight))
                        {
                            palletizeddeatil.WEIGHT_DIFFERENCE = actualWeight - palletizeddeatil.PALLETIZED_QTY;
                        }
                        //修改订单收货数量
                        receiptDetailmodel.PALLETIZED_QTY = CommonMethod.GetDecPlus(
                          receiptDetailmodel.PALLETIZED_QTY, palletizeddeatil.PALLETIZED_QTY);
                        //检查托盘化数量是否大于预期数量
                        var setting = CacheMethod.GetSetting("SYS-10020", receiptDetailmodel.OWNER_ID, wmsWorkContext);
                        // With setting SYS-10020 set to "Y" for the owner, a total above
                        // EXPECTED_QTY returns a message. Nothing has been inserted at that point,
                        // and the undisposed transaction rolls back.
                        if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Equals("Y"))
                        {
                            if (receiptDetailmodel.PALLETIZED_QTY > receiptDetailmodel.EXPECTED_QTY)
                                return C.R("InboundInfoService_000188");
                        }
                        //考虑到API对WMS回传只会托盘化状态，实际单据已经收货完成，此时托盘化状态会被重置，因此需要如下判断
                        if (isCheckFlow.Equals("Y") && api.Equals("Y"))
                        {
                            // On the API path the status depends only on whether anything is
                            // palletized: any positive total gives PartPalletized, even when the
                            // total reaches the expected quantity.
                            if (Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY) > 0)
                            {
                                receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                            }
                            else if (ss.IS_RECEIPT_ARRIVAL.Equals("Y"))
                            {
                                receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                            }
                            else
                            {
                                receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                            }
                        }
                        else
                        {
                                // Off the API path, a positive total gives PartPalletized below
                                // EXPECTED_QTY and Palletized at or above it. For example,
                                // expected 100 and total 60 gives PartPalletized, and total 100
                                // gives Palletized. A line already PartReceived keeps that status.
                                if (Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY) > 0)
                                {
                                    if (receiptDetailmodel.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived)
                                    {
                                    if (Convert.ToDecimal(receiptDetailmodel.EXPECTED_QTY) 
                                        > Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY))
                                    {
                                        receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                    }
                                    else
                                    {
                                        receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                                    }
                                    }
                                }
                                else
                                {
                                    // A zero total returns the line to Arrival when the process
                                    // requires arrival, and to New otherwise.
                                    if (ss.IS_RECEIPT_ARRIVAL.Equals("Y"))
                                    {
                                        receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                                    }
                                    else
                                    {
                                        receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                    }
                                }
                        }
                        //如果托盘编号不为空，托盘信息不为空
                        if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_ID) && receiptdetailLpnEditDTO.LPN_DTO != null)
                        {
                            var lpnd = lpncrud.GetByID(receiptdetailLpnEditDTO.LPN_ID);
                            if (lpnd == null)//托盘不存在则创建
                            {
                                // A new LPN is created from the DTO and always starts with STATUS
                                // "OK" and IS_ACTIVE "Y".
                                lpnd = new lpn();
                                AutoMapperTool.Map<LpnEditDTO, lpn>(receiptdetailLpnEditDTO.LPN_DTO, lpnd);
                                CommonMethod.ConvertNULL(lpnd);
                                lpnd.STATUS = "OK";
                                lpnd.IS_ACTIVE = "Y";
                                AutoFillModelData(lpnd);
                                lpncrud.Insert(lpnd);
                            }
                            else
                            {
                                //添加打印记录，后台的修改不应该修改打印记录字段
                                receiptdetailLpnEditDTO.LPN_DTO.PRINT_RECORD = lpnd.PRINT_RECORD;
                                lpnd = CommonMethod.MapData(receiptdetailLpnEditDTO.LPN_DTO, lpnd);
                                AutoFillModelData(lpnd);
                                lpncrud.Update(lpnd);
                            }
                            // RDL_UDF9 and RDL_UDF10 take LPN_UDF1 and LPN_UDF2 only when both are
                            // non-empty. If either is empty, both keep their earlier values.
                            palletizeddeatil.RDL_UDF9 = string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1) || string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2) ? palletizeddeatil.RDL_UDF9 : receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1; //写入LPN操作别名
                            palletizeddeatil.RDL_UDF10 = string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1) || string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2) ? palletizeddeatil.RDL_UDF10 : receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2; //写入LPN操作跨单噢
                        }
                        AutoFillModelData(palletizeddeatil);
                        CommonMethod.ConvertNULL(palletizeddeatil);
                        // The tally fields are cleared after ConvertNULL, so they are always
                        // inserted as null.
                        palletizeddeatil.TALLY_RULES_ID = null;
                        palletizeddeatil.TALLY_GROUP_ID = null;
                        wmsCrudRepository.Insert(palletizeddeatil);

                        //更新订单明细行信息
                        if (wmsWorkContext.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptDetailmodel, palletizeddeatil.PALLETIZED_QTY.Value) != 1)
                        {
                            throw new BusinessException(C.R("InboundInfoService_000189"));
                        }
                        //以上托盘化的操作是否检核LPN，如果检核，检核是否有托盘明细包含该LPN，如果有则弹出此托盘和此LPN接到的所有订单行和明细行至前端
                        if (ischeckLpn == "Y")
                        {
                            using (var wc = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var wdata = wc.WorkContext as IWmsWorkContext;
                                var lpnCruds = wdata.Resolve<CrudRepositoryBase>();
                                // Single quotes in the LPN id are doubled before the id is
                                // formatted into the SQL text. A null LPN_ID stays null here.
                                var receiptudf = lpnCruds.SqlQuery<ApiReceiptLpnUdfEditDTO>(string.Format(DBCustomizationSql.RECEIPT_CHECK_LPN, palletizeddeatil.LPN_ID?.Replace("'", "''")), null);
                                if (receiptudf.Any())
                                {
                                    if (receiptudf.Any(a => a.RECEIPT_ID == receiptmodel.RECEIPT_ID))
                                    {
                                        throw new BusinessException(C.R(String.Format("InboundPalletizedService_Check3", palletizeddeatil.LPN_ID)));
                                    }
                                    else
                                    {
                                        throw new BusinessException(C.R(String.Format("InboundPalletizedService_Check4", palletizeddeatil.LPN_ID, receiptudf.First().RECEIPT_ID)));
                                    }
                                }
                            }
                        }
                        // An operation-log entry for this receipt line is written through the same
                        // unit of work, so it commits or rolls back together with the palletizing
                        // rows.
                        icm.ReceiptOperationNew(receiptmodel.RECEIPT_ID, String.Empty,
                          "InboundInfoService_000155", palletizeddeatil.RECEIPT_LINE_ID.ToString() + "{1},{2}", "VAS_001310,InboundInfoService_000190",
                          wmsWorkContext, uow);
                        // The unit of work saves its tracked changes inside the open transaction,
                        // and tran.Commit then makes them permanent. Committing the transaction
                        // first would leave those changes outside it.
                        uow.Commit();

                        tran.Commit();
                      }
                      catch (Exception ex)
                      {
                          // Every failure in the block, including the business exceptions above,
                          // is re-thrown as one BusinessException with a common prefix and the
                          // original message.
                          throw new BusinessException(C.R("InboundInfoService_000191") + ex.Message);
                      }
                    }
                    #endregion
                    // Process-status updates run only after the transaction has committed. A
                    // failure from here on does not undo the palletizing entry.
                    if (isCheckFlow.Equals("Y"))
                    {
                        if (api.Equals("N"))
                        {
                            // Off the API path, whatever UpdateReceiptStatusAsync returns is
                            // appended to the result string.
                            strValidMsg += icm.UpdateReceiptStatusAsync(id, ReceiptStep.Palletized, wh);
                        }
                        else
                        {
                            // On the API path the receipt is updated only when the line total is
                            // positive. A fresh child container handles this, with its own unit of
                            // work.
                            if (receiptDetailmodel.PALLETIZED_QTY > 0)
                            {
                                using (var wc = UnityTool.GetCreateChildContainer(ref wh))
                                {
                                    var data = wc.WorkContext as IWmsWorkContext;
                                    var receiptprocesslistcrud = data.Resolve<CrudRepository<receipt_process_list>>();  //流程列表控制器
                                    var cru = data.Resolve<CrudRepository<receipt_process>>();
                                    var receiptCrud = data.Resolve<CrudRepository<receipt>>();
                                    var unitOfWork = data.Resolve<UnitOfWork<scmwmsContext>>();
                                    var rec = receiptCrud.GetByID(id);
                                    if (rec != null)
                                    {
                                        // The header status is recomputed by GetReceiptStatus from
                                        // the receipt's current data rather than copied from the
                                        // detail line.
                                        rec.RECEIPT_STATUS_SC = icm.GetReceiptStatus(id, data);
                                        receiptCrud.Update(rec);
                                    }
                                    List<receipt_process_list> xzl = receiptprocesslistcrud.GetByQuery(q => q.RECEIPT_ID == receiptDetailmodel.RECEIPT_ID, true);
                                    receipt_process_list spAL = xzl.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                                    if (spAL != null)
                                    {
                                        spAL.PROCESS_STATUS = ProcessStatus.Processing;
                                        // The palletizing step is marked Processing. It keeps its
                                        // earliest begin time, setting one only if missing, and
                                        // its end time is cleared because the step is open again.
                                        spAL.EXECUTE_B_DATE = (spAL.EXECUTE_B_DATE == null) ? DateTime.Now : spAL.EXECUTE_B_DATE;
                                        spAL.EXECUTE_E_DATE = null;
                                        AutoFillModelData(spAL);
                                        receiptprocesslistcrud.Update(spAL);
                                    }
                                    receipt_process cc = cru.GetByID(id);
                                    if (cc != null)
                                    {
                                        cc.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(id, cc.RECEIPT_OPERATION_FLOW, xzl, "IN");
                                        cru.Update(cc);
                                    }

                                    // The header, step and flow updates are saved together in this
                                    // single commit.
                                    unitOfWork.Commit(true);
                                }
                            }
                        }
                    }
                    return strValidMsg;
                }
        }
    }
}
