/*
 * Imports a batch of owner-to-owner inventory transfer orders: each order is validated, filled
 * with defaults, given a generated number, given a status flow and inserted together with its
 * detail lines. Every repository and service is resolved from the warehouse container returned for
 * wh. One owner-to-SKU-owner map is built up front for the whole batch. Each order that fails
 * validation or is barred by its owner's inventory setting is added to the returned list with a
 * message and skipped. Orders that pass are written in one Commit call after the loop, so an empty
 * result means every order was accepted.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Essential;
using Quantum.FrameWorkCore.Filt;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Query;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存相关信息的Service
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 货权转移

        /// <summary>
        /// 导入货品转移
        /// </summary>
        /// <param name="InvOTransferDtoList"></param>
        /// <returns></returns>
        public List<object> ImportInvOtransfer(List<InvOtransferEditDTO> InvOTransferDtoList, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Default pack factor: a detail line whose PACK_FACTOR is missing or not positive gets
            // 1, so its destination quantity equals its source quantity.
            int skuRate = 1;
            // Collects only rejected orders; each entry is a two-item list holding the DTO and its
            // error text.
            List<object> rltList = new List<object>();
            // wh is passed by ref, so the numbering and event-log calls further down use whatever
            // value GetUnityContainer leaves in it.
            var wms = UnityTool.GetUnityContainer(ref wh);
            var repoOwner = wms.Resolve<CrudRepository<owner>>();
            var repoSku = wms.Resolve<CrudRepository<sku>>();
            var user = UserContext.GetLoginUser();
            var repoInvOTransfer = wms.Resolve<CrudRepository<inv_otransfer>>();
            var repoInvOTransferDetail = wms.Resolve<CrudRepository<inv_otransfer_detail>>();
            var repoInvOTransferStatus = wms.Resolve<CrudRepository<inv_otransfer_status>>();
            var repoPack = wms.Resolve<CrudRepository<pack>>();
            var orderNumBuilder = wms.Resolve<NextNumGenService>();
            var unitOfWork = wms.Resolve<UnitOfWork<scmwmsContext>>();
            var repoOwnerInvSetting = wms.Resolve<CrudRepository<owner_inv_setting>>();
            var repoOwnerInvSettinglist = wms.Resolve<CrudRepository<owner_inv_setting_list>>();
            var repoInvCommon = wms.Resolve<InvCommonMethod>();
            var crudRepo = wms.Resolve<CrudRepositoryBase>();
            // The session ID is captured here, on the request thread, because the event log
            // written later runs inside a background task.
            var userssid = UserContext.GetUserSessionID();//用户

            // Flattens the detail lines of all orders; orders with a null detailList are skipped
            // so SelectMany does not see null.
            var detailListTemp = InvOTransferDtoList.Where(n => n.detailList != null).SelectMany(n => n.detailList);
            //获取SKU对应的owner
            List<string> skuIdList = InvOTransferDtoList.Select(n => n.OWNER_ID).ToList();
            // Despite its name, this list gathers owner IDs, not SKU IDs. Header owner IDs are
            // added as given, while detail owner IDs are added only when they are not empty.
            skuIdList.AddRange(InvOTransferDtoList.Select(n => n.TO_OWNER_ID));
            skuIdList.AddRange(detailListTemp.Select(n => n.OWNER_ID).Where(id => !string.IsNullOrEmpty(id)));
            skuIdList.AddRange(detailListTemp.Select(n => n.TO_OWNER_ID).Where(id => !string.IsNullOrEmpty(id)));
            // Maps each owner ID to the owner whose SKUs it uses. The map is built once for the
            // batch, with duplicates removed, so the loops below can look values up without more
            // queries.
            Dictionary<string, string> ownerSkuMap = CommonMethod.GetSkuOwnerMap(skuIdList.Distinct().ToList(), wms);

            // Each order is handled on its own: a rejected order is reported and skipped, and the
            // orders after it are still processed.
            foreach (var InvOTransferDto in InvOTransferDtoList)
            {
                // Collects every validation error for this order, so one result entry reports all
                // of its problems at once instead of only the first.
                StringBuilder message = new StringBuilder();
                #region 验证转出来源货主是否存在
                var getOwner = repoOwner.GetByID(InvOTransferDto.OWNER_ID);
                if (getOwner == null)
                {
                    message.Append(C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + C.R("BillingService_000015"));
                }
                #endregion

                #region 验证转出来源去向货主是否存在
                var getToOwner = repoOwner.GetByID(InvOTransferDto.TO_OWNER_ID);
                if (getToOwner == null)
                {
                    message.Append(C.R("InvInfoService_000545") + InvOTransferDto.TO_OWNER_ID + C.R("BillingService_000015"));
                }
                #endregion

                // An empty SKU owner is taken from the map built above, keyed by the order's
                // source owner; the same is done next for the destination side.
                if (string.IsNullOrEmpty(InvOTransferDto.SKU_OWNER_ID))
                {
                    InvOTransferDto.SKU_OWNER_ID = ownerSkuMap[InvOTransferDto.OWNER_ID];
                }
                if (string.IsNullOrEmpty(InvOTransferDto.TO_SKU_OWNER_ID))
                {
                    InvOTransferDto.TO_SKU_OWNER_ID = ownerSkuMap[InvOTransferDto.TO_OWNER_ID];
                }

                #region 设置为空时返回默认值
                // The defaults are applied before the error check below, so even a rejected DTO
                // comes back with these values filled in.
                if (string.IsNullOrEmpty(InvOTransferDto.OTRANSFER_TYPE_SC))
                {
                    InvOTransferDto.OTRANSFER_TYPE_SC = "10";
                }

                if (string.IsNullOrEmpty(InvOTransferDto.OTRANSFER_MODE_SC))
                {
                    InvOTransferDto.OTRANSFER_MODE_SC = "Normal";
                }

                if (string.IsNullOrEmpty(InvOTransferDto.ORDER_FROM_SC))
                {
                    InvOTransferDto.ORDER_FROM_SC = "FromSystem";//默认为管理平台
                }

                if (string.IsNullOrEmpty(InvOTransferDto.OTRANSFER_REASON_SC))
                {
                    InvOTransferDto.OTRANSFER_REASON_SC = "Normal";
                }

                if (InvOTransferDto.OTRANSFER_DATE == null)
                {
                    InvOTransferDto.OTRANSFER_DATE = DateTime.Now;
                }
                #endregion

                #region 明细行信息验证
                if (InvOTransferDto.detailList != null && InvOTransferDto.detailList.Count > 0)
                {
                    // Lines are renumbered from 1 in list order, and any incoming LINE_ID is
                    // overwritten.
                    int lineId = 1;
                    foreach (var item in InvOTransferDto.detailList)
                    {
                        if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                        {
                            item.SKU_OWNER_ID = ownerSkuMap[item.OWNER_ID];
                        }
                        if (string.IsNullOrEmpty(item.TO_SKU_OWNER_ID))
                        {
                            item.TO_SKU_OWNER_ID = ownerSkuMap[item.TO_OWNER_ID];
                        }

                        #region 编号的保存赋值
                        item.LINE_ID = lineId;
                        lineId++;
                        #endregion

                        #region 验证来源SKU是否存在
                        // SKUs are looked up by the pair (SKU owner, SKU ID). getSku can stay null
                        // here, so the code below reads it only behind null checks.
                        var getSku = repoSku.GetByID(item.SKU_OWNER_ID, item.SKU_ID);
                        if (getSku == null)
                        {
                            message.Append(C.R("VAS_000027") + item.SKU_ID + C.R("BillingService_000015"));
                        }
                        #endregion

                        #region 验证明细行的Pack是否被赋值，没赋值则根据sku设置pack
                        // When the line has no pack, the source SKU's pack is used; if the SKU was
                        // not found, PACK_ID stays empty and the pack check below reports it.
                        if (string.IsNullOrEmpty(item.PACK_ID))
                        {
                            if (!string.IsNullOrEmpty(getSku?.PACK_ID))
                            {
                                item.PACK_ID = getSku.PACK_ID;
                            }
                        }
                        #endregion

                        #region 验证来源的Pack是否存在
                        var getPack = CacheMethod.GetPack(item.PACK_ID, wms);
                        if (getPack == null)
                        {
                            message.Append(C.R("BaseInfoService_000077") + item.PACK_ID + C.R("BillingService_000015"));
                        }
                        #endregion


                        #region 去向库存信息处理
                        #region 验证去向SKU是否存在
                        // The destination SKU is resolved under the destination SKU owner, so the
                        // line can move stock into a different item of a different owner.
                        var getTosku = repoSku.GetByID(item.TO_SKU_OWNER_ID, item.TO_SKU_ID);
                        if (getTosku == null)
                        {
                            message.Append(C.R("InvInfoService_000546") + item.TO_SKU_ID + C.R("BillingService_000015"));
                        }
                        #endregion

                        #region 名称赋值处理
                        // Names are only filled in when the caller left them empty and the SKU
                        // exists.
                        if (string.IsNullOrEmpty(item.SKU_NAME))
                        {
                            if (getSku != null)
                            {
                                item.SKU_NAME = getSku.SKU_NAME;
                            }
                        }

                        if (string.IsNullOrEmpty(item.TO_SKU_NAME))
                        {
                            if (getTosku != null)
                            {
                                item.TO_SKU_NAME = getTosku.SKU_NAME;
                            }
                        }
                        #endregion

                        #region 验证去向的Pack是否被赋值，没赋值则根据sku设置pack
                        if (string.IsNullOrEmpty(item.TO_PACK_ID))
                        {
                            if (!string.IsNullOrEmpty(getTosku?.PACK_ID))
                            {
                                item.TO_PACK_ID = getTosku.PACK_ID;
                            }
                        }
                        #endregion

                        #region 验证去向的Pack包装信息是否存在
                        // Example: a factor of null, 0 or -3 becomes 1; a factor of 12 is kept.
                        if (item.PACK_FACTOR == null || item.PACK_FACTOR <= 0)
                        {
                            item.PACK_FACTOR = skuRate;
                        }

                        // getPack is reused here to check the destination pack, after the source
                        // pack has already been checked.
                        getPack = CacheMethod.GetPack(item.TO_PACK_ID, wms);
                        if (getPack == null)
                        {
                            message.Append(C.R("InvInfoService_000547") + item.TO_PACK_ID + C.R("BillingService_000015"));
                        }
                        #endregion

                        #region  数量为空时，自动赋值
                        // A missing or zero destination quantity is derived from the source one.
                        // For example, OTRANSFER_QTY 5 with PACK_FACTOR 12 gives 60, and with the
                        // default factor of 1 it gives 5.
                        if (item.TO_OTRANSFER_QTY == null || item.TO_OTRANSFER_QTY == 0)
                        {
                            item.TO_OTRANSFER_QTY = item.OTRANSFER_QTY * item.PACK_FACTOR;
                        }
                        #endregion
                        #endregion
                    }
                }
                #endregion

                // Nothing has been inserted for this order yet, so skipping it leaves no pending
                // rows. The message is prefixed with the incoming OTRANSFER_ID, because the new
                // number is generated only further down.
                if (!string.IsNullOrEmpty(message.ToString()))
                {
                    rltList.Add(new List<object> { InvOTransferDto, InvOTransferDto.OTRANSFER_ID + "," + message.ToString() });
                    continue;
                }

                #region 生成货物转移订单对象
                // A number is taken only for orders that passed field validation; the incoming
                // OTRANSFER_ID is replaced.
                InvOTransferDto.OTRANSFER_ID = orderNumBuilder.GenNextNumStr("INV_OTRANSFER", wh);//生成订单号

                inv_otransfer invOTransferModel = new inv_otransfer();//货物转移对应订单的对象
                WmsAutoMapper.Mapper.Map(InvOTransferDto, invOTransferModel);

                // The status is set after mapping, so a status supplied in the DTO never survives.
                invOTransferModel.OTRANSFER_STATUS_SC = InvOtransferStatus.New;//状态默认为新建

                if (string.IsNullOrEmpty(invOTransferModel.BILLING_OWNER))
                {
                    // With no billing owner given, the key of the first entry in the BillingOwner
                    // system-code dictionary is used, or an empty string when that dictionary is
                    // empty.
                    var oDict = CommonMethod.GetSysCodeDictonary("BillingOwner", wms);
                    invOTransferModel.BILLING_OWNER = oDict.Count > 0 ? oDict.FirstOrDefault().Key : "";
                }

                List<inv_otransfer_status> statusList = new List<inv_otransfer_status>();//状态流集合
                owner_inv_setting ownerInvSettingmodel = null;

                #region 获取类型的凭证如何生成
                // Finds the active inventory settings for the SKU owner, for owner transfers and
                // for this order type; when there are any, ReturnSettngFilter chooses the one that
                // applies to this order.
                var ownerInvSettingList = repoOwnerInvSetting.GetByQuery(d =>
                    d.OWNER_ID == InvOTransferDto.SKU_OWNER_ID && d.BUSINESS_TYPE_SC.Equals("OwnerTransfer")
                    && d.ORDER_TYPE_SC == InvOTransferDto.OTRANSFER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();
                if (ownerInvSettingList != null && ownerInvSettingList.Count > 0)
                {
                    ownerInvSettingmodel = repoInvCommon.ReturnSettngFilter(wms, InvOTransferDto, ownerInvSettingList);
                }

                //获取是否新建或者导入单据
                if (ownerInvSettingmodel != null)
                {
                    // The order's source channel (manual, SO, OMS, EDI, import) is checked against
                    // the matching setting flag; when the flag is "N" the order is rejected. These
                    // checks run before anything is inserted for the order.
                    if (ownerInvSettingmodel.IS_MANUL.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromManual"))
                    {
                        rltList.Add(new List<object> { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID +
                        "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000009") });
                        continue;
                    }
                    else if (ownerInvSettingmodel.IS_SO.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromSo"))
                    {
                        rltList.Add(new List<object> { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID +
                        "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") +"SO"});
                        continue;
                    }
                    else if (ownerInvSettingmodel.IS_OMS.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromOms"))
                    {
                        rltList.Add(new List<object> { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID +
                        "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") +"OMS"});
                        continue;
                    }
                    else if (ownerInvSettingmodel.IS_EDI.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromEdi"))
                    {
                        rltList.Add(new List<object> { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID +
                        "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") +C.R("InboundInfoService_000011")});
                        continue;
                    }
                    else if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromImport"))
                    {
                        rltList.Add(new List<object> { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID +
                        "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InvInfoService_000458")});
                        continue;
                    }
                    else
                    {

                        // When the channel is allowed, the status flow copies the setting's steps
                        // in SEQ_NO order, keeping their sequence numbers, step codes and
                        // descriptions.
                        List<owner_inv_setting_list> ownerInvSettinglist =
                    repoOwnerInvSettinglist.GetByQuery(d => d.INV_PS_GUID == ownerInvSettingmodel.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();

                        if (ownerInvSettinglist != null && ownerInvSettinglist.Count > 0)
                        {
                            foreach (var l in ownerInvSettinglist)
                            {
                                inv_otransfer_status invInOTransferStatus = new inv_otransfer_status();
                                invInOTransferStatus.GUID = Guid.NewGuid().ToString("N");
                                invInOTransferStatus.ORDER_ID = InvOTransferDto.OTRANSFER_ID;
                                invInOTransferStatus.SEQ_NO = l.SEQ_NO;
                                invInOTransferStatus.STATUS = l.EXECUTE_STEP_SC;
                                invInOTransferStatus.STATUS_NAME = l.EXECUTE_STEP_DESCR;
                                invInOTransferStatus.WH_ID = InvOTransferDto.WH_ID;
                                // Only the New step is stamped as already done, with the current
                                // user and time; the later steps are left with no executor.
                                if (l.EXECUTE_STEP_SC == InvTransferStatus.New)//如果是新建，需要同步补全执行人和时间
                                {
                                    invInOTransferStatus.EXECUTE_BY = user.UserID;
                                    invInOTransferStatus.EXECUTE_B_DATE = DateTime.Now;
                                    invInOTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(invInOTransferStatus, true);
                                statusList.Add(invInOTransferStatus);
                            }
                        }
                    }

                }
                #endregion

                #region 新增新建，审核，上架的状态流
                else
                {
                    // With no matching setting, the status flow is built from the OTransferStatus
                    // system codes, matched against the constants of InvOtransferStatus through
                    // reflection.
                    FieldInfo[] invTransferStatuses = typeof(InvOtransferStatus).GetFields();
                    Dictionary<string, string> diList = CommonMethod.GetSysCodeDictonary("OTransferStatus", wms);
                    // Sequence numbers go up in steps of 10, only for entries that are kept. For
                    // example, three kept codes get 10, 20 and 30, and skipped codes leave no
                    // gaps.
                    int seqNo = 10;
                    foreach (var item in diList)
                    {
                        // For a static field, the argument passed to GetValue is ignored, so this
                        // reads the constant's value and compares it as a string with the
                        // system-code key.
                        var field = invTransferStatuses.FirstOrDefault(f => f.GetValue(f.Name).ToString() == item.Key);
                        // Codes with no matching constant, constants whose name contains "Part",
                        // and the Voided status are left out of the default flow.
                        if (field != null && !field.Name.Contains("Part") && field.Name != "Voided")
                        {
                            inv_otransfer_status invInBillStatus = new inv_otransfer_status();
                            invInBillStatus.GUID = Guid.NewGuid().ToString("N");
                            invInBillStatus.ORDER_ID = InvOTransferDto.OTRANSFER_ID;
                            invInBillStatus.SEQ_NO = seqNo;
                            // The constant's value is parsed as an integer to become the step's
                            // numeric status.
                            invInBillStatus.STATUS = int.Parse(field.GetValue(field.Name).ToString());
                            invInBillStatus.STATUS_NAME = item.Value;
                            invInBillStatus.WH_ID = InvOTransferDto.WH_ID;
                            if (invInBillStatus.STATUS == InvOtransferStatus.New)//如果是新建，需要同步补全执行人和时间
                            {
                                invInBillStatus.EXECUTE_BY = user.UserID;
                                invInBillStatus.EXECUTE_B_DATE = DateTime.Now;
                                invInBillStatus.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(invInBillStatus, true);
                            statusList.Add(invInBillStatus);
                            seqNo += 10;
                        }
                    }
                }
                #endregion
                // An empty string, not null, marks an order whose flow was built from the defaults
                // rather than from an owner setting.
                invOTransferModel.INV_PS_GUID = ownerInvSettingmodel != null ? ownerInvSettingmodel.INV_PS_GUID : "";

                // The operation-flow field is worked out from the status rows just built, so it
                // has to come after either branch above has filled statusList.
                invOTransferModel.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(invOTransferModel.OTRANSFER_ID,
                    invOTransferModel.INV_OTRANSFER_OPERATION_FLOW, statusList, "INVOTRANSFER", true);
                // The status rows are added straight to the unit of work's data context instead of
                // through a repository; they are saved by the Commit call at the end.
                unitOfWork.DataContext.inv_otransfer_status.AddRange(statusList);

                AutoFillModelData(invOTransferModel, true);
                CommonMethod.ConvertNULL(invOTransferModel, true);
                repoInvOTransfer.Insert(invOTransferModel);

                // The creation event is logged on a background task, so writing the log does not
                // hold up the import loop.
                ScopedTask.Run((taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("货权转移新建"), JsonConvert.JsonSerializer(InvOTransferDto, false), user, userssid, null, null, null, null, wh);
                }));
                #region 明细生成
                if (InvOTransferDto.detailList != null && InvOTransferDto.detailList.Count > 0)
                {
                    foreach (var item in InvOTransferDto.detailList)
                    {
                        // Each detail line gets the order number generated above, linking it to
                        // its header.
                        item.OTRANSFER_ID = InvOTransferDto.OTRANSFER_ID;
                        #region 获取Pack信息转换为数量明细生成
                        // The pack's detail rows give the unit of measure and the quantity per
                        // unit for the line.
                        List<pack_detail> packDetailList = repoPack.GetByID(item.PACK_ID).pack_detail.ToList();
                        if (string.IsNullOrEmpty(item.UOM_ID))
                        {
                            // With no unit given, the first pack detail row is used.
                            var packDetail = packDetailList.FirstOrDefault();
                            if (packDetail != null)
                            {
                                item.UOM_ID = packDetail.UOM_ID;
                                // EA_UOM_ID is set to the same unit as UOM_ID in both branches.
                                item.EA_UOM_ID = packDetail.UOM_ID;
                                item.PACK_QTY = packDetail.PACK_QTY;
                            }
                        }
                        else
                        {
                            // With a unit given, it must match one of the pack's units; otherwise
                            // the line keeps its UOM_ID and PACK_QTY is left unset.
                            var packDetail = packDetailList.FirstOrDefault(f => f.UOM_ID == item.UOM_ID);
                            if (packDetail != null)
                            {
                                item.UOM_ID = packDetail.UOM_ID;
                                item.EA_UOM_ID = packDetail.UOM_ID;
                                item.PACK_QTY = packDetail.PACK_QTY;
                            }
                        }
                        #endregion

                        #region 如果未指定轮位规则，优先采用 sku-owner>sku-global>Owners-default
                        // An empty rotation rule is taken first from the SKU rule for (SKU owner,
                        // SKU), then from the line's source owner; if neither has one, it stays
                        // empty.
                        if (string.IsNullOrEmpty(item.ROTATION_RULE_ID))
                        {
                            var skuGlobalRule = crudRepo.GetByID<sku_rule>(item.SKU_OWNER_ID, item.SKU_ID);
                            if (skuGlobalRule != null)
                            {
                                item.ROTATION_RULE_ID = skuGlobalRule.ROTATION_RULE_ID;
                            }
                        }
                        if (string.IsNullOrEmpty(item.ROTATION_RULE_ID))
                        {
                            var owner = crudRepo.GetByID<owner>(item.OWNER_ID);
                            if (owner != null)
                            {
                                item.ROTATION_RULE_ID = owner.ROTATION_RULE_ID;
                            }
                        }
                        #endregion
                        var invOTransferDetailModel = WmsAutoMapper.Mapper.Map<inv_otransfer_detail>(item);
                        // ORIGINAL_QTY keeps the quantity as first ordered, alongside
                        // OTRANSFER_QTY.
                        invOTransferDetailModel.ORIGINAL_QTY = invOTransferDetailModel.OTRANSFER_QTY;//保存原始订单数量
                        AutoFillModelData(invOTransferDetailModel, true);
                        CommonMethod.ConvertNULL(invOTransferDetailModel, true);
                        repoInvOTransferDetail.Insert(invOTransferDetailModel);
                    }
                }
                #endregion
                #endregion
            }
            // Commit is called once for the whole batch, after every order has been processed, to
            // write all headers, status rows and detail lines added above.
            unitOfWork.Commit(true);
            // Holds only the rejected orders; an empty list means every order in the batch was
            // queued for saving.
            return rltList;
        }
        #endregion

    }
}
