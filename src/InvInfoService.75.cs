/*
 * Saves a batch of owner-transfer orders, each of which moves stock from one owner to another. The
 * method first builds one map from owner to SKU owner for every source and target owner in the
 * batch. Each order is checked against owners, SKUs and packs, and then against the owner's
 * inventory setting for its source channel. Orders that pass get a generated number, a header row,
 * one status row per workflow step, and detail rows with unit and rotation-rule defaults. All
 * accepted rows are committed together through one unit of work at the end. Only rejected orders
 * appear in the returned list.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.Framework.IDAL;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using System.Text;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using System.Reflection;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {
        
        /// <summary>
        /// Returns one entry per rejected order and nothing for saved ones, so an empty list means
        /// every order was queued for the final commit. A validation failure adds a two-item list
        /// of an empty string and "OTRANSFER_ID,messages". A disabled-channel rejection adds a
        /// two-item list of the DTO itself and a message.
        /// </summary>
        public List<object> SaveInvOtransfer(List<InvOtransferEditDTO> InvOTransferDtoList, WHConfigQueryDTO wh = null)
        {
            List<object> result = new List<object>();
            // wh is passed by reference to build the container, and that same variable is then
            // used for number generation and event logging.
            var iocParameters = UnityTool.GetUnityContainer(ref wh);

            var ownerRep = iocParameters.Resolve<CrudRepository<owner>>();
            var skuRep = iocParameters.Resolve<CrudRepository<sku>>();
            var user = UserContext.GetLoginUser();

            var otransferRep = iocParameters.Resolve<CrudRepository<inv_otransfer>>();
            var otransferDetail = iocParameters.Resolve<CrudRepository<inv_otransfer_detail>>();
            var otransferStatus = iocParameters.Resolve<CrudRepository<inv_otransfer_status>>();
            var packRepo = iocParameters.Resolve<CrudRepository<pack>>();

            var nextNumGen = iocParameters.Resolve<NextNumGenService>();
            var uow = iocParameters.Resolve<UnitOfWork<scmwmsContext>>();
            var ownerInvSettingRep = iocParameters.Resolve<CrudRepository<owner_inv_setting>>();
            var ownerInvSettingListRep = iocParameters.Resolve<CrudRepository<owner_inv_setting_list>>();
            var ownerInvSettingMethod = iocParameters.Resolve<InvCommonMethod>();
            var skuRuleRep = iocParameters.Resolve<CrudRepositoryBase>();
            var userssid = UserContext.GetUserSessionID();
            var allDetail = InvOTransferDtoList.SelectMany(n => n.detailList);
            // Source and target owners are collected together, so the single map lookup below
            // covers both sides of every order and its details.
            var ownerStr = InvOTransferDtoList.Select(n => n.OWNER_ID).ToList();
            ownerStr.AddRange(InvOTransferDtoList.Select(n => n.TO_OWNER_ID));
            var skuOwnerMap = CommonMethod.GetSkuOwnerMap(ownerStr.Distinct().ToList(), iocParameters);
            foreach (var InvOTransferDto in InvOTransferDtoList)
            {
                // 实例化返回值
                StringBuilder sb = new StringBuilder();

                // Each missing owner appends a localized message that carries the offending id.
                // Processing continues so that later checks can add their own messages.
                if (ownerRep.GetByID(InvOTransferDto.OWNER_ID) == null)
                    sb.Append(C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + C.R("BillingService_000015"));

                if (ownerRep.GetByID(InvOTransferDto.TO_OWNER_ID) == null)
                    sb.Append(C.R("InvInfoService_000545") + InvOTransferDto.TO_OWNER_ID + C.R("BillingService_000015"));

                // A blank SKU owner is filled from the map before any SKU lookup, because SKUs are
                // looked up by the pair (SKU owner, SKU id) and not by the order owner.
                if (string.IsNullOrEmpty(InvOTransferDto.SKU_OWNER_ID))
                    InvOTransferDto.SKU_OWNER_ID = skuOwnerMap[InvOTransferDto.OWNER_ID];
                if (string.IsNullOrEmpty(InvOTransferDto.TO_SKU_OWNER_ID))
                    InvOTransferDto.TO_SKU_OWNER_ID = skuOwnerMap[InvOTransferDto.TO_OWNER_ID];

                if (InvOTransferDto.detailList != null && InvOTransferDto.detailList.Count > 0)
                {
                    foreach (var d in InvOTransferDto.detailList)
                    {
                        // Details fill their own SKU owner ids from their own OWNER_ID and
                        // TO_OWNER_ID, not from the header's owners.
                        if (string.IsNullOrEmpty(d.SKU_OWNER_ID))
                            d.SKU_OWNER_ID = skuOwnerMap[d.OWNER_ID];
                        if (string.IsNullOrEmpty(d.TO_SKU_OWNER_ID))
                            d.TO_SKU_OWNER_ID = skuOwnerMap[d.TO_OWNER_ID];

                        if (skuRep.GetByID(d.SKU_OWNER_ID, d.SKU_ID) == null)
                            sb.Append(C.R("VAS_000027") + d.SKU_ID + C.R("BillingService_000015"));
                        // Pack existence is checked through the cache helper here, while the save
                        // loop below loads the pack through packRepo.
                        if (CacheMethod.GetPack(d.PACK_ID, iocParameters) == null)
                            sb.Append(C.R("BaseInfoService_000077") + d.PACK_ID + C.R("BillingService_000015"));
                        if (skuRep.GetByID(d.TO_SKU_OWNER_ID, d.TO_SKU_ID) == null)
                            sb.Append(C.R("InvInfoService_000546") + d.TO_SKU_ID + C.R("BillingService_000015"));
                        if (CacheMethod.GetPack(d.TO_PACK_ID, iocParameters) == null)
                            sb.Append(C.R("InvInfoService_000547") + d.TO_PACK_ID + C.R("BillingService_000015"));
                    }
                }

                // Any message at all rejects the whole order. Its details are not saved, and no
                // number is generated for it.
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    // OTRANSFER_ID here is still the value the caller sent, because a new number
                    // is assigned only in the else branch.
                    result.Add(new List<object>() { "", InvOTransferDto.OTRANSFER_ID + "," + sb.ToString() });
                }
                else
                {
                    // The generated number is written back into the DTO so the status rows, the
                    // event log and every detail row below all carry the same order id.
                    InvOTransferDto.OTRANSFER_ID = nextNumGen.GenNextNumStr("INV_OTRANSFER", wh);//方便后续进行赋值

                    var invOTransfer = new inv_otransfer();
                    invOTransfer = InvOTransferDto.Map<InvOtransferEditDTO, inv_otransfer>(invOTransfer);

                    // Every new order starts in the New status, whatever status the caller
                    // supplied.
                    invOTransfer.OTRANSFER_STATUS_SC = InvOtransferStatus.New;

                    if (string.IsNullOrEmpty(invOTransfer.BILLING_OWNER))
                    {
                        // When no billing owner is given, the first key of the "BillingOwner"
                        // system-code dictionary is used. An empty dictionary leaves an empty
                        // string.
                        var sysCodeDictionary = CommonMethod.GetSysCodeDictonary("BillingOwner", iocParameters);
                        invOTransfer.BILLING_OWNER = sysCodeDictionary.Count > 0 ? sysCodeDictionary.FirstOrDefault().Key : "";
                    }



                    var otransferStatusList = new List<inv_otransfer_status>();
                    owner_inv_setting ownerInvSettingmodel = null;
                    // Active settings are matched on SKU_OWNER_ID, the business type
                    // "OwnerTransfer" and the order's transfer type, so two orders with the same
                    // owner can still follow different workflows.
                    var ownerInvSettingList = ownerInvSettingRep.GetByQuery(d => d.OWNER_ID == InvOTransferDto.SKU_OWNER_ID && d.BUSINESS_TYPE_SC.Equals("OwnerTransfer") && d.ORDER_TYPE_SC == InvOTransferDto.OTRANSFER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();
                    if (ownerInvSettingList != null && ownerInvSettingList.Count > 0)
                    {
                        // The helper chooses one setting from the candidates. If it returns null,
                        // the order falls through to the default status list below.
                        ownerInvSettingmodel = ownerInvSettingMethod.ReturnSettngFilter(iocParameters, InvOTransferDto, ownerInvSettingList);

                    }
                    if (ownerInvSettingmodel != null)
                    {
                        // Each flag is tested only against its own ORDER_FROM_SC value. An order
                        // from a channel whose flag is "N" is reported and skipped by continue,
                        // before any header, status or detail row is created.
                        if (ownerInvSettingmodel.IS_MANUL.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromManual"))
                        {
                            result.Add(new List<object>() { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000009") });
                            continue;
                        }
                        else if (ownerInvSettingmodel.IS_SO.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromSo"))
                        {
                            result.Add(new List<object>() { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "SO" });
                            continue;
                        }
                        else if (ownerInvSettingmodel.IS_OMS.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromOms"))
                        {
                            result.Add(new List<object>() { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "OMS" });
                            continue;
                        }
                        else if (ownerInvSettingmodel.IS_EDI.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromEdi"))
                        {
                            result.Add(new List<object>() { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011") });
                            continue;
                        }
                        else if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && InvOTransferDto.ORDER_FROM_SC.Equals("FromImport"))
                        {
                            result.Add(new List<object>() { InvOTransferDto, C.R("BaseInfoService_000010") + InvOTransferDto.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + InvOTransferDto.OTRANSFER_TYPE_SC + C.R("InvInfoService_000458") });
                            continue;
                        }
                        else
                        {
                            // Workflow steps are read in SEQ_NO order, and each status row keeps
                            // that SEQ_NO, step code and description. The resulting order of rows
                            // is the order passed to the operation-flow builder.
                            var ownerInvSettingModelListList = ownerInvSettingListRep.GetByQuery(d => d.INV_PS_GUID == ownerInvSettingmodel.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                            foreach (var ownerInvSettinglist in ownerInvSettingModelListList)
                            {
                                var otransferStatusmodel = new inv_otransfer_status();
                                otransferStatusmodel.GUID = Guid.NewGuid().ToString("N");
                                otransferStatusmodel.ORDER_ID = InvOTransferDto.OTRANSFER_ID;
                                otransferStatusmodel.SEQ_NO = ownerInvSettinglist.SEQ_NO;
                                otransferStatusmodel.STATUS = ownerInvSettinglist.EXECUTE_STEP_SC;
                                otransferStatusmodel.STATUS_NAME = ownerInvSettinglist.EXECUTE_STEP_DESCR;
                                otransferStatusmodel.WH_ID = InvOTransferDto.WH_ID;
                                // Only the step equal to InvTransferStatus.New is stamped with the
                                // current user and with begin and end times of now, which marks
                                // creation as already done.
                                if (ownerInvSettinglist.EXECUTE_STEP_SC == InvTransferStatus.New)
                                {
                                    otransferStatusmodel.EXECUTE_BY = user.UserID;
                                    otransferStatusmodel.EXECUTE_B_DATE = DateTime.Now;
                                    otransferStatusmodel.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(otransferStatusmodel);
                                otransferStatusList.Add(otransferStatusmodel);
                            }
                        }
                    }
                    else
                    {
                        // With no applicable setting, the steps come from the "OTransferStatus"
                        // system codes. Each code is kept only when some public field of
                        // InvOtransferStatus has a value whose text equals the code key.
                        FieldInfo[] fileds = typeof(InvOtransferStatus).GetFields();
                        var list = CommonMethod.GetSysCodeDictonary("OTransferStatus", iocParameters);
                        var j = 10;
                        foreach (var item in list)
                        {
                            var matchField = fileds.FirstOrDefault(f => 
                                f.GetValue(f.Name).ToString() == item.Key
                            );
                            // Codes with no matching field are skipped, as are codes whose field
                            // name contains "Part" or equals "Voided". Skipped codes do not
                            // advance j.
                            if(matchField == null || matchField.Name.Contains("Part") || matchField.Name == "Voided")
                                continue;
                            var otransferStatusmodel = new inv_otransfer_status();
                            otransferStatusmodel.GUID = Guid.NewGuid().ToString("N");
                            otransferStatusmodel.ORDER_ID = InvOTransferDto.OTRANSFER_ID;
                            // SEQ_NO counts in steps of 10 over the kept codes only. For example,
                            // if the codes are New, a Part code and one more, the kept rows get 10
                            // and 20.
                            otransferStatusmodel.SEQ_NO = j;
                            // STATUS is parsed back to an int from the matched field's value, so
                            // it matches the numeric constants used in the comparison that
                            // follows.
                            otransferStatusmodel.STATUS = int.Parse(matchField.GetValue(matchField.Name).ToString());
                            otransferStatusmodel.STATUS_NAME = item.Value;
                            otransferStatusmodel.WH_ID = InvOTransferDto.WH_ID;
                            if (otransferStatusmodel.STATUS == InvOtransferStatus.New)
                            {
                                otransferStatusmodel.EXECUTE_BY = user.UserID;
                                otransferStatusmodel.EXECUTE_B_DATE = DateTime.Now;
                                otransferStatusmodel.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(otransferStatusmodel);
                            otransferStatusList.Add(otransferStatusmodel);
                            j = j + 10;
                        }
                    }
                    // An empty string, not null, records that the default workflow was used.
                    invOTransfer.INV_PS_GUID = ownerInvSettingmodel != null ? ownerInvSettingmodel.INV_PS_GUID : "";
                    // The operation-flow value is derived from the status rows just built, so it
                    // must run after both branches have filled otransferStatusList.
                    invOTransfer.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(invOTransfer.OTRANSFER_ID, invOTransfer.INV_OTRANSFER_OPERATION_FLOW, otransferStatusList, "INVOTRANSFER");
                    // Status rows are added straight to the context rather than through a
                    // repository. They are saved together with everything else by the final
                    // commit.
                    uow.DataContext.inv_otransfer_status.AddRange(otransferStatusList);

                    AutoFillModelData(invOTransfer);
                    // ConvertNULL runs after AutoFillModelData, so it also applies to any fields
                    // that the auto-fill leaves empty.
                    CommonMethod.ConvertNULL(invOTransfer);
                    otransferRep.Insert(invOTransfer);

                    // 记录事件
                    ScopedTask.Run(taskUnity => MessageTool.SaveEventLog("WMS", C.R("货权转移新建"), InvOTransferDto.ToJson(), user, userssid, null, null, null, null, wh));

                    if (InvOTransferDto.detailList != null && InvOTransferDto.detailList.Count > 0)
                    {
                        foreach (var d in InvOTransferDto.detailList)
                        {
                            // The detail's foreign key is the number generated above, so the
                            // details stay linked to the header inserted in this same pass.
                            d.OTRANSFER_ID = InvOTransferDto.OTRANSFER_ID;//key赋值

                            var package = packRepo.GetByID(d.PACK_ID);
                            var packDetail = package.pack_detail.ToList();
                            // With no unit given, the first pack detail supplies the unit, the EA
                            // unit and the pack quantity. With a unit given, only the pack detail
                            // with that unit is used.
                            if (string.IsNullOrEmpty(d.UOM_ID))
                            {
                                var pack = packDetail.FirstOrDefault();
                                if (pack!= null)
                                {
                                    d.UOM_ID = pack.UOM_ID;
                                    d.EA_UOM_ID = pack.UOM_ID;
                                    d.PACK_QTY = pack.PACK_QTY;
                                }
                            }
                            else
                            {
                                var pack = packDetail.FirstOrDefault(f => f.UOM_ID == d.UOM_ID);
                                // If no pack detail matches the given unit, the caller's UOM_ID
                                // and PACK_QTY are kept, and EA_UOM_ID keeps whatever value the
                                // DTO already had.
                                if (pack != null)
                                {
                                    d.UOM_ID = pack.UOM_ID;
                                    d.EA_UOM_ID = pack.UOM_ID;
                                    d.PACK_QTY = pack.PACK_QTY;
                                }
                            }

                            //库存属性规则为空则带出商品和货主的规则
                            if (String.IsNullOrEmpty(d.ROTATION_RULE_ID))
                            {
                                // A missing rotation rule is first taken from the sku_rule keyed
                                // by the source SKU owner and SKU. It falls back to the source
                                // owner's rule only when the result is still empty.
                                var skuRleMode = skuRuleRep.GetByID<sku_rule>(d.SKU_OWNER_ID, d.SKU_ID);
                                if (skuRleMode != null)
                                    d.ROTATION_RULE_ID = skuRleMode.ROTATION_RULE_ID;
                            }
                            if (String.IsNullOrEmpty(d.ROTATION_RULE_ID))
                            {
                                var ownerMode = skuRuleRep.GetByID<owner>(d.OWNER_ID);
                                if (ownerMode != null)
                                    d.ROTATION_RULE_ID = ownerMode.ROTATION_RULE_ID;
                            }

                            var inv_otransferDetail = new inv_otransfer_detail();
                            inv_otransferDetail = d.Map<InvOtransferDetailEditDTO, inv_otransfer_detail>(inv_otransferDetail);
                            // ORIGINAL_QTY records the requested transfer quantity at creation,
                            // separate from OTRANSFER_QTY.
                            inv_otransferDetail.ORIGINAL_QTY = inv_otransferDetail.OTRANSFER_QTY; //初始化数量赋值

                            AutoFillModelData(inv_otransferDetail);
                            CommonMethod.ConvertNULL(inv_otransferDetail);
                            otransferDetail.Insert(inv_otransferDetail);
                        }
                    }
                }
            }
            // A single commit after the loop saves the headers, status rows and details of every
            // accepted order in the batch together.
            uow.Commit();
            // Rejected orders appear in this list, while accepted ones do not, so callers must not
            // read an entry as success.
            return result;
        }
    }
}
