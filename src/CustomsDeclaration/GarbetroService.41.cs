using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Quantum.Applications.AppMediator.CD;
using Quantum.Applications.DAL.DataContext;
using Quantum.Framework;
using Quantum.Framework.Unity;
using Quantum.FrameWorkCore.ConstStr;
using Quantum.FrameWorkCore.EF;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Config.DTO.Query;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WhRule.CommonDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.FtpService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WhRulesService.CommonDelegateMethod;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        private road_order_detail GetRoadOrderDetail(string week, string customerId, List<road_order> roadOrderList, List<road_order_detail> roadOrderDetailList)
        {
            var roadOrders = roadOrderList.Where(p => p.ROAD_UDF1 == week).ToList();
            if (roadOrders == null || !roadOrders.Any())
            {
                return null;
            }
            var ids = roadOrders.Select(p => p.ROAD_ORDER_ID).Distinct().ToList();
            var roadOrderDetails = roadOrderDetailList.Where(p => ids.Contains(p.ROAD_ORDER_ID) && p.CUSTOMER_ID == customerId).ToList();
            if (roadOrderDetails == null || !roadOrderDetails.Any())
            {
                return null;
            }

            return roadOrderDetails.First();
        }

        private bool TimeCompare(string nowTime, string endTime)
        {
            var nowDate = Convert.ToDateTime(nowTime);
            var endDate = Convert.ToDateTime(endTime);
            if (DateTime.Compare(nowDate, endDate) <= 0)
            {
                return true;
            }
            return false;
        }

#if CANNOT_COMPILE // never called; SaveWmsPackage (which pack/pack_detail/sku columns it writes) is written nowhere in the tree
        public void CreateSkuPackData(GarbetroSkuPackData skuPackDto, bool isUpdateSkuVolumeWeight)
        {
            SetOwnerSku(skuPackDto.OWNER_ID, skuPackDto.SKU_ID);
            CheckSku();

            // Both the packaging header ID and every detail-level PACK_ID are collected, so the
            // duplicate checks cover any ID the request could create.
            var packIds = skuPackDto.PACK_DETAIL.Select(s => s.PACK_ID).Distinct().ToList();
            if (!string.IsNullOrEmpty(skuPackDto.PACK_ID))
            {
                packIds.Add(skuPackDto.PACK_ID);
            }
            // Nulls and duplicates are dropped before the lookup, so a detail list that repeats
            // one PACK_ID queries it only once.
            SetPackid(packIds.RemoveNull().Distinct().ToArray());
            // PackDetails is read after SetPackid; any row already in WMS for these IDs rejects
            // the whole request before anything is saved.
            CheckPackageHasExist(PackDetails);
            CheckPackageDetailExist(skuPackDto.PACK_DETAIL);
            // Only the first collected ID is checked in master data; detail IDs come first and the
            // header PACK_ID last, so the header is checked only when no detail carries an ID.
            CheckPackageExistConfigration(packIds.FirstOrDefault());
            // The size limits run last among the checks, so configuration errors in the setting
            // surface only for otherwise valid packaging.
            CheckPackageMaxLimit(skuPackDto.PACK_DETAIL);
            // Master data is saved before the WMS package, so a master-data failure throws before
            // any WMS row is written.
            SaveToConfigration(skuPackDto, isUpdateSkuVolumeWeight);
            SaveWmsPackage(skuPackDto, isUpdateSkuVolumeWeight);
        }
#endif

        private void CheckPackageMaxLimit(List<PackDetailEditDTO> packDetails)
        {
            // The setting is a pipe-separated list in the fixed order
            // length|width|height|tare|packQty|palletHi|palletTi. For example "120|80|100||24|5|"
            // limits length to 120 and leaves tare and palletTi unlimited.
            var maxPackVal = CacheSysSetting.GetSettingValue(_unity, "SYS-Garbetro-10015", null);
            if (string.IsNullOrEmpty(maxPackVal))
            {
                // With no setting configured, no limit is enforced.
                return;
            }
            var values = maxPackVal.Split("|");
            // Fewer than seven fields is rejected; extra fields after the seventh are parsed for
            // type but otherwise ignored.
            if (values.Length < 7)
            {
                throw new BusinessException("系统设置SYS-Garbetro-10015维护有误,请检查!".R());
            }
            decimal t = 0;
            foreach (var m in values)
            {
                // Empty fields are allowed and mean "no limit"; any other field must parse as
                // decimal, so the Parse calls below cannot fail.
                if (!string.IsNullOrEmpty(m) && !decimal.TryParse(m, out t))
                {
                    throw new BusinessException("系统设置SYS-Garbetro-10015维护数字类型有误,请检查!".R());

                }
            }
            var length = values[0];
            var width = values[1];
            var height = values[2];
            var tare = values[3];
            var packQty = values[4];
            var palletHi = values[5];
            var palletTi = values[6];
            foreach (var t_pack in packDetails)
            {
                // A zero or negative value on the detail is not checked, so unset dimensions never
                // trip a limit. The comparison is strict, so a value equal to the maximum passes.
                if (t_pack.LENGTH > 0 && !string.IsNullOrEmpty(length) && t_pack.LENGTH > decimal.Parse(length))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}长度{2}超过长度最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.LENGTH, length).R());
                }
                if (t_pack.WIDTH > 0 && !string.IsNullOrEmpty(width) && t_pack.WIDTH > decimal.Parse(width))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}宽度{2}超过宽度最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.WIDTH, width).R());
                }
                if (t_pack.HEIGHT > 0 && !string.IsNullOrEmpty(height) && t_pack.HEIGHT > decimal.Parse(height))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}高度{2}超过高度最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.HEIGHT, height).R());
                }
                if (t_pack.TARE > 0 && !string.IsNullOrEmpty(tare) && t_pack.TARE > decimal.Parse(tare))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}重量{2}超过重量最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.TARE, tare).R());
                }
                if (t_pack.PACK_QTY > 0 && !string.IsNullOrEmpty(packQty) && t_pack.PACK_QTY > decimal.Parse(packQty))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}包装量{2}超过包装量最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.PACK_QTY, packQty).R());
                }
                if (t_pack.PALLET_HI > 0 && !string.IsNullOrEmpty(palletHi) && t_pack.PALLET_HI > decimal.Parse(palletHi))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}码放层数{2}超过码放层数最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.PALLET_HI, palletHi).R());
                }
                if (t_pack.PALLET_TI > 0 && !string.IsNullOrEmpty(palletTi) && t_pack.PALLET_TI > decimal.Parse(palletTi))
                {
                    throw new BusinessException(string.Format("包装{0}级别{1}每层箱数{2}超过每层箱数最大值{3},请检查!", t_pack.PACK_ID, t_pack.PACK_LEVEL, t_pack.PALLET_TI, palletTi).R());
                }
            }
        }

        private void SaveToConfigration(GarbetroSkuPackData skuPackDto, bool isUpdateSkuVolumeWeight)
        {
            var packs = skuPackDto.PACK_DETAIL;
            var packModel = new PackageConvertEditDTO();
            // The master-data package takes its ID from the first detail, not from
            // skuPackDto.PACK_ID.
            packModel.PackID = packs.FirstOrDefault()?.PACK_ID;
            // When no packaging name is given, the SKU name is used instead.
            packModel.PackName = string.IsNullOrEmpty(skuPackDto.PACK_NAME) ? Sku?.SKU_NAME : skuPackDto.PACK_NAME;
            packModel.DomainName = "PUBLIC";
            packModel.IS_ACTIVE = "是";
            packModel.IS_USED_WMS = "是";
            packModel.IS_USED_TMS = "是";
            packModel.IS_SYNC_W = "是";
            packModel.PackageDetailList = new List<PackageDetailEditDTO>();
            foreach (var pack in packs)
            {
                var packDetail = new PackageDetailEditDTO();
                WmsAutoMapper.Mapper.Map<PackDetailEditDTO, PackageDetailEditDTO>(pack, packDetail);
                packModel.PackageDetailList.Add(packDetail);
            }
            var client = new SCMConfigrationApiServiceClient(UserContext.GetUserSessionID());
            var pakConfigResult = client.SavePackage(packModel);
            // A failed save throws, which stops CreateSkuPackData before SaveWmsPackage runs.
            if (!pakConfigResult.flag)
            {
                throw new BusinessException(("基础资料包装保存失败,失败原因:" + pakConfigResult.msg + ",请检查!").R());
            }
            if (isUpdateSkuVolumeWeight)
            {
                client.GarbetroSyncBatchItemStandard(new List<ItemStandardQueryDTO>()
                {
                    new ItemStandardQueryDTO
                    {
                         // The item key is built as TTID.PUBLIC.OWNER_ID.SKU_ID; for example
                         // tenant T1, owner O1 and SKU S1 give "T1.PUBLIC.O1.SKU1"-style keys such
                         // as "T1.PUBLIC.O1.S1".
                         ItemGID=string.Join(".",LoginUser.TTID,"PUBLIC",Sku.OWNER_ID,Sku.SKU_ID),
                          GrossWGT=skuPackDto.SKU_GROSS_WGT,
                            Volume=skuPackDto.SKU_VOLUME
                    }
                }, true);
            }
        }

        private void CheckPackageDetailExist(List<PackDetailEditDTO> packDetails)
        {
            if (packDetails == null || !packDetails.Any())
            {
                throw new BusinessException("包装明细为空,请检查!".R());
            }

        }
        private void CheckPackageHasExist(List<pack_detail> packDetails)
        {
            // Any existing WMS packaging row for the collected IDs counts as a duplicate.
            if (packDetails != null && packDetails.Any())
            {
                throw new BusinessException("该包装已存在,请检查!".R());
            }

        }
        private void CheckPackageExistConfigration(string packId)
        {
            // Reached when neither the details nor the header supplied a non-empty PACK_ID.
            if (string.IsNullOrWhiteSpace(packId))
            {
                throw new BusinessException("包装ID参数为空,请检查!".R());
            }
            var options = new SearchParameters();
            options.QueryModel.Items.Add(new ConditionItem { Field = "PACK_ID", Method = QueryMethod.Equal, Value = packId });
            var configPacks = SCMConfigrationClinet.GetInstance().GetQueryPackageDetailConvertModeList(ref options).OrderBy(c => c.PACK_LEVEL).ToList();
            if (configPacks != null && configPacks.Any())
            {
                throw new BusinessException("该包装在基础资料中已存在,请检查!".R());
            }
        }

        public List<string> CalcSuggestLoc(string ownerId, string skuOwnerId, string skuId, putaway_detail putawatyDetail, List<putaway_rule_detail> ruleDetails = null)
        {
            SuggestLocRequestDTO suggestLoc = new SuggestLocRequestDTO();
            suggestLoc.OwnerId = ownerId;
            suggestLoc.SkuId = skuId;
            suggestLoc.SkuOwnerId = skuOwnerId;
            suggestLoc.ReceiptId = putawatyDetail?.RECEIPT_ID;
            // putawatyDetail is dereferenced here without a null guard, so callers must pass a
            // detail row.
            suggestLoc.PtLineId = putawatyDetail.LINE_ID;
            var sku = _cacheOwnerInfo.GetSku(suggestLoc.OwnerId, suggestLoc.SkuId);
            CheckSkuExists(sku, suggestLoc.OwnerId, suggestLoc.SkuId);
            // The SKU rule is looked up under the SKU owner when one is given and otherwise under
            // the owner; the SKU itself is always looked up under the owner.
            var skuRule = _cacheOwnerInfo.GetSkuRule(suggestLoc.SkuOwnerId ?? suggestLoc.OwnerId, suggestLoc.SkuId);
            CheckSkuRuleExists(skuRule, suggestLoc.SkuOwnerId ?? suggestLoc.OwnerId, suggestLoc.SkuId);
            // The SKU rule's putaway rule takes precedence; the owner's rule is the fallback.
            var nuleId = skuRule.PUTAWAY_RULE_ID ?? _cacheOwnerInfo.GetOwner(suggestLoc.OwnerId).PUTAWAY_RULE_ID;
            CheckSettingPutawayRuleExists(nuleId, suggestLoc.SkuOwnerId ?? suggestLoc.OwnerId, suggestLoc.SkuId);
            // Caller-supplied rule details are reused when non-empty; otherwise only active ("Y")
            // details of the resolved rule are loaded.
            if (ruleDetails == null || !ruleDetails.Any()) ruleDetails = _repo.GetByQuery<putaway_rule_detail>(n => n.PUTAWAY_RULE_ID == nuleId && n.IS_ACTIVE == "Y");

            return CalcSuggestLoc(suggestLoc, nuleId, ruleDetails);
        }
        private void CheckSkuExists(sku sku, string ownerId, string skuId)
        {
            if (sku == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不存在货已删除".R(), "OWNER_ID".R(), ownerId, "SKU_ID".R(), skuId));
            }
        }
        private void CheckSkuRuleExists(sku_rule skuRule, string ownerId, string skuId)
        {
            if (skuRule == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不存在或已删除".R(), "OWNER_ID".R(), ownerId, "SKU_ID".R(), skuId));
            }
        }
        private void CheckSettingPutawayRuleExists(string ruleId, string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]没有设置{4}".R(), "OWNER_ID".R(), ownerId, "SKU_ID".R(), skuId, "PUTAWAY_RULE_ID".R()));
            }
        }
        /// <summary>The suggested locations of suggestLoc under putaway rule ruleId, limited to the lines of ruleDetails (as PutawayProcessor.CalcSuggestLoc).</summary>
        private List<string> CalcSuggestLoc(SuggestLocRequestDTO suggestLoc, string ruleId, List<putaway_rule_detail> ruleDetails)
        {
            CheckPutawayRuleExists(ruleDetails, ruleId);
            var options = new SuggestLocOptions { PutawayRuleId = ruleId, putawayRuleLineIds = ruleDetails.Select(n => n.LINE_ID).ToList() };
            return _unity.Resolve<IReceiptService>().CalcSuggestLocIds(suggestLoc, options).LocIds;
        }

        private void CheckPutawayRuleExists(List<putaway_rule_detail> ruleDetails, string ruleId)
        {
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有规则明细".R(), "PUTAWAY_RULE_ID".R(), ruleId));
            }
        }

#if CANNOT_COMPILE // never called; ZeroShortageNoCommit (the zero-shortage step; ZeroShortage itself is written nowhere either) is written nowhere in the tree
        public void ZeroPickAndPlusShortagePick()
        {
            TaskExist();
            CheckTaskByUser();
            CheckCanPickStatus();
            // The lock is keyed on the task ID, so two zero or short picks on one task cannot
            // interleave. It is released in finally even when a check throws.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID);
            try
            {
                // The lock expires after 180000 ms (three minutes), so a stalled request cannot
                // hold the task indefinitely.
                lockManager.SetExpireTime(180000);
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                // Task details are loaded after the lock is taken, so quantities reflect no
                // concurrent change.
                CheckTaskDetailsExist();
                // The requested quantity may not exceed the sum of PICKED_QTY across the pickable
                // details.
                if (_pickQty > CanPickTaskDetails.Sum(s => s.PICKED_QTY))
                {
                    throw new BusinessException($"拣货数量大于可拣货数量");
                }
                CheckCartonIsUsable(_cartonNo, CanPickTaskDetails.First().CUSTOMER_ID);
                ZeroPickNoCommit();
                // After the zero pick, details that still have no PICK_ID remain unpicked; any
                // such detail means a shortage.
                _canPickTaskDetails = CanPickTaskDetails.Where(n => string.IsNullOrEmpty(n.PICK_ID)).ToList();
                var isZeroShortage = CanPickTaskDetails.Any();
                if (isZeroShortage)
                {
                    ZeroShortageNoCommit();
                }
                UpdateTaskStatus();
                SubmitReturnInvWrap();
                // The shortage message and wave status update run inside the commit callback, so
                // they follow only a successful commit.
                AppServiceCommon.Commit(this, () =>
                {
                    if (isZeroShortage)
                    {
                        SendShortageMessage(_canPickTaskDetails, _invMoveDetails);
                    }
                    _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);
                });
            }
            finally
            {
                lockManager?.Dispose();
            }

        }
#endif
    }
}
