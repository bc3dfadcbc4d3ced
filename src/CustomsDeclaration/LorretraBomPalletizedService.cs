/*
 * Assigns inbound receipt lines to LPNs (pallets) for kits, where each main SKU must be palletized
 * together with its BOM components in fixed ratios. The methods work on field state: receipts,
 * receiptIds, processList and skuDetails are checked by the Check methods. CalcBomSkus must run
 * before Palletized, because it fills bomMainSkuIds and bomDetails. Palletized walks each main
 * SKU's lines, caps each line by how much of every component is left, and splits the quantity
 * across LPNs by pack capacity, appending rows to palletizedList. Progress lives in PALLETIZED_QTY
 * on the shared v_receipt_detail_list objects, so later steps see what earlier ones consumed.
 * GenerateReceiptDetailLpn then turns palletizedList into edit DTOs.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Get;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorretraBomPalletizedService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;

        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LorretraBomPalletizedService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<Model.Models.scmwmsContext> unitofWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // All pack lookups go through this one instance; Palletized first registers every pack
            // id, then calls Init once per main SKU.
            this.skuPackService = unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            // Warehouse configuration, passed along whenever a new LPN id is generated.
            this._wh = CommonMethod.GetWh(unity);
            this._nextNumberGenService = NextNumGenService.GetInstance();
        }

        private CacheOwnerInfo cacheOwnerInfo;

        private SCM.WMS7.Service.IService.ISkuPackService skuPackService;

        private InvInfoService invInfoService;

        private SCM.RoleManage.DTO.WHConfigQueryDTO _wh;

        /// <summary>
        /// Main SKU ids that have exactly one BOM header for the owner. CalcBomSkus sets them, and
        /// Palletized uses them to pick the kit lines.
        /// </summary>
        private List<string> bomMainSkuIds;

        private List<string> bomChildSkuIds;

        private OutboundCommonMethod _outboundCommonMethod;

        private CacheReceiptRelatedData relatedData;

        private List<string> receiptIds;

        private List<SCM.WMS7.Model.Models.receipt> receipts;

        private List<SCM.WMS7.Model.Models.receipt_process_list> processList;

        /// <summary>
        /// Receipt lines of the selected orders. Their PALLETIZED_QTY is raised in memory as
        /// quantities are assigned, which is how the open quantity shrinks between steps.
        /// </summary>
        private List<SCM.WMS7.Model.Models.v_receipt_detail_list> skuDetails;

        /// <summary>
        /// Component rows per main SKU id, ordered by component SKU. Palletized skips a main SKU
        /// that is missing from this map.
        /// </summary>
        private Dictionary<string, List<SCM.WMS7.Model.Models.bom_detail>> bomDetails;

        private NextNumGenService _nextNumberGenService;

        /// <summary>
        /// Collects one row per LPN assignment. Main and component rows are mixed here and are told
        /// apart by RDL_UDF1.
        /// </summary>
        private List<receipt_detail_lpn> palletizedList = new List<receipt_detail_lpn>();

        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // The login user is read from the session on first access and reused for the rest
                // of the instance's life.
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork => _unitofWork;

        public SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// 根据参与计算的明细生成码盘明细
        /// </summary>
        private List<ReceiptDetailLpnEditDTO> GenerateReceiptDetailLpn()
        {
            var list = new List<ReceiptDetailLpnEditDTO>();

            var ids = palletizedList.Select((Func<receipt_detail_lpn, string>)((p) => p.RECEIPT_ID)).Distinct().ToList();
            var lineIds = palletizedList.Select((Func<receipt_detail_lpn, decimal>)((p) => p.RECEIPT_LINE_ID)).Distinct().ToList();

            var receiptDetailList = _repo.GetByQuery<receipt_detail>((p) => ids.Contains(p.RECEIPT_ID) && lineIds.Contains(p.LINE_ID));

            foreach (var lpnModel in palletizedList)
            {
                // An entry with no matching receipt line is dropped, so the result can be shorter
                // than palletizedList.
                var item = receiptDetailList.FirstOrDefault((Func<receipt_detail, bool>)((p) => p.RECEIPT_ID == lpnModel.RECEIPT_ID && p.LINE_ID == lpnModel.RECEIPT_LINE_ID));
                if (item != null)
                {
                    var editDto= WmsAutoMapper.Mapper.Map<receipt_detail, ReceiptDetailLpnEditDTO>(item);
                    // Cleared so the DTO does not carry the receipt line's own id as its LINE_ID;
                    // the line reference is kept in RECEIPT_LINE_ID instead.
                    editDto.LINE_ID = null;
                    editDto.RECEIPT_LINE_ID = item.LINE_ID;
                    editDto.PALLETIZED_QTY=lpnModel.PALLETIZED_QTY;
                    editDto.LPN_ID=lpnModel.LPN_ID;
                    list.Add(editDto);
                }
            }

            return list;
        }

        /// <summary>
        /// 校验码盘明细是否存在,仅参与计算的明细,目前没有多层码盘的概念,只有第一层
        /// </summary>
        private void CheckPalletizedListExists(List<ReceiptDetailLpnEditDTO> palletizedDataList)
        {
            // Guards the DTO list that GenerateReceiptDetailLpn returns; the parameterless
            // overload guards the raw palletizedList.
            if (palletizedDataList == null || !palletizedDataList.Any())
            {
                throw new BusinessException(C.R("无法成套,请检查套装件及订单信息!"));
            }
        }
        /// <summary>
        /// 校验码盘明细是否存在,仅参与计算的明细,目前没有多层码盘的概念,只有第一层
        /// </summary>
        private void CheckPalletizedListExists()
        {
            if (palletizedList == null || !palletizedList.Any())
            {
                throw new BusinessException(C.R("请检查套装件及订单信息!"));
            }
        }

        /// <summary>
        /// 主方法,从订单明细获取数据进行码盘计算,
        /// 1. 第一层先处理主件
        /// 2. 第二层处理组件
        /// </summary>
        private List<receipt_detail_lpn> Palletized()
        {
            // Main SKU lines grouped by SKU, each group ordered by external lot, so earlier lots
            // are palletized first.
            var dd = skuDetails
                .Where(p => bomMainSkuIds.Contains(p.SKU_ID))
                .OrderBy(p => p.SKU_ID)
                .ThenBy(t=>t.EXTERNAL_LOT)
                .GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());

            var submainPackList = dd.SelectMany(p => p.Value.Select(s => s.PACK_ID)).Distinct().ToList();

            // Every pack id used by the main lines is registered before Init selects one per SKU
            // below.
            skuPackService.Register(submainPackList);


            foreach (var v in dd)
            {
                var orderDetails = v.Value.OrderBy(p => p.EXTERNAL_LOT).ToList();
                if (bomDetails.ContainsKey(v.Key))
                {
                    var boms = bomDetails[v.Key];

                    if(boms!=null&&boms.Any())
                    {
 
                        // Only the first line's pack is used, so all lines of one main SKU share
                        // that pack's LPN capacity.
                        skuPackService.Init(v.Value.First().PACK_ID);
                         
                        // A main SKU with no LPN-level pack, or with zero capacity, produces no
                        // rows at all.
                        if (skuPackService.LpnPack != null && skuPackService.LpnPack.PACK_QTY > 0)
                        {
                            // ww is the number of main units one LPN may hold.
                            var ww = skuPackService.LpnPack.PACK_QTY.Value;
                            var childSkuIds = boms.Select(p => p.COMPONENT_SKU_ID).ToList();
                            // Component lines that still have open quantity, fetched once per main
                            // SKU. These same objects are mutated later, which is why
                            // CalcPalletized filters them with IsEnough again.
                            var childOrderDetails = skuDetails
                                .Where(p => childSkuIds.Contains(p.SKU_ID) && IsEnough(p))
                                .OrderBy(p => p.SKU_ID)
                                .ThenBy(t => t.EXTERNAL_LOT)
                                .ToList();
                            // Maps each component SKU to the units needed per main unit.
                            // ToDictionary throws if one BOM lists the same component twice.
                            var childDic = boms.ToDictionary(k=>k.COMPONENT_SKU_ID,v=>v.BOM_QTY);
                            // ss counts the main units already on the current LPN, and lpnId names
                            // that LPN. Both carry over between lines of the same main SKU and
                            // restart for the next SKU.
                            decimal ss = 0;
                            string lpnId = string.Empty;


                          
                            foreach (var item in orderDetails)
                            {
                                var palletizeQty = CalcUnPalletized(item);
                                if (palletizeQty <= 0)
                                {
                                    continue;
                                }
                                // Open quantity per component SKU, recomputed for each main line
                                // so it reflects what earlier lines consumed.
                                var lastDetails = childOrderDetails
                                    .GroupBy(p => p.SKU_ID)
                                    .ToDictionary(k => k.Key, v => v.Sum(s => CalcUnPalletized(s)));

                                // A line is handled only when every BOM component still has open
                                // quantity. Otherwise only this main line is skipped, and later
                                // lines are still tried.
                                if (lastDetails != null && lastDetails.Any() && lastDetails.Keys.Count == childSkuIds.Count)
                                {
                                    foreach (var row in lastDetails)
                                    {
                                        var qty = childDic[row.Key];
                                        // Caps the main quantity by the scarcest component.
                                        // Example: main open 10; component A open 7 with BOM_QTY 2
                                        // gives floor(3.5)=3; component B open 20 with BOM_QTY 1
                                        // gives 20; the result is 3 kits.
                                        palletizeQty = Math.Min(Math.Floor(row.Value / qty), palletizeQty);
                                    }
                                    if (palletizeQty <= 0)
                                    {
                                        // Once the components cannot cover a single kit, the
                                        // remaining lines of this main SKU are not processed.
                                        break;
                                    }

                                    foreach (var key in lastDetails.Keys.ToArray())
                                    {
                                        var tpqty = childDic[key];
                                        var pqty = palletizeQty * tpqty;
                                        lastDetails[key] = pqty;
                                    }
                                   
                                    do
                                    {
                                        // A new LPN id is drawn before the first assignment and
                                        // whenever the current LPN is exactly full, and ss
                                        // restarts at 0.
                                        if (ss == 0 || ss == ww)
                                        {
                                            lpnId = _nextNumberGenService.GenNextNumStr(sTableName: "LPN_ID", this._wh);
                                            ss = 0;
                                        }
                                        // Example with ww 10 and ss 0: 25 units go as 10, 10 and 5
                                        // on three LPNs, leaving ss at 5. The next line of this
                                        // SKU then fills the 5 free places on that LPN first.
                                        if (palletizeQty + ss <= ww)
                                        {
                                            CalcPalletized(childOrderDetails, lpnId, item,palletizeQty, childDic);
                                            ss += palletizeQty;
                                            palletizeQty = 0;
                                        }
                                        else
                                        {
                                            // u is the free space left on the current LPN. Filling
                                            // it makes ss equal ww, which forces a new id on the
                                            // next pass.
                                            var u = ww - ss;
                                            CalcPalletized(childOrderDetails, lpnId, item, u, childDic);
                                            palletizeQty -= u;
                                            ss += u;
                                        }
                                    }
                                    while (palletizeQty > 0);
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                    }
                }

            }
            return palletizedList;
        }

        /// <summary>
        /// Records one main row for minBomQty kits. For each component it then needs BOM quantity ×
        /// minBomQty, taken from that component's lines in order of external lot, then receipt id.
        /// All these rows share the main row's LPN id. Example: BOM_QTY 2 with 3 kits needs 6;
        /// lines with 4 and 5 open yield rows of 4 and 2.
        /// </summary>
        private void CalcPalletized(List<v_receipt_detail_list> childOrderDetails, string lpnId, v_receipt_detail_list mainOrderDetail, decimal minBomQty,Dictionary<string,decimal> childDic)
        {
            //生成主箱LPN
            var palletizedEditDto = CalcPalletized(mainOrderDetail, minBomQty, lpnId, true);
             
            palletizedList.Add(palletizedEditDto);
            //计算子箱信息
            foreach (var item in childDic)
            {
                var details = childOrderDetails.Where(p => p.SKU_ID == item.Key && IsEnough(p))
                .OrderBy(p => p.SKU_ID)
                .ThenBy(t => t.EXTERNAL_LOT)
                .ThenBy(o => o.RECEIPT_ID)
                .ToList();
                ;
                // need is the component quantity still to be assigned for this kit count.
                var need = item.Value * minBomQty;
                foreach (var detail in details)
                {
                    // Takes the smaller of what this line has open and what is still needed.
                    decimal num = Math.Min(CalcUnPalletized(detail), need);
                    var n = CalcPalletized(detail, num, lpnId, false);
                    palletizedList.Add(n);
                    need -= num;
                    if (need <= 0)
                    {
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// 计算每行数量,保存码盘进度
        /// </summary>
        /// <param name="palletizeQty"></param>
        /// <param name="detail"></param> 
        /// <returns></returns>
        private receipt_detail_lpn CalcPalletized(v_receipt_detail_list detail, decimal palletizeQty, string lpnId, bool isMain)
        {
            // Builds one assignment row for the given line, quantity and LPN.
            var model = new receipt_detail_lpn()
            {
                RECEIPT_ID = detail.RECEIPT_ID,
                RECEIPT_LINE_ID = detail.LINE_ID,
                PALLETIZED_QTY = palletizeQty,
                LPN_ID = lpnId,
                
            };
            // "Y" marks the main SKU row and "N" a component row, which is how the two kinds are
            // told apart in palletizedList.
            model.RDL_UDF1 = isMain ? "Y" : "N";
            // The increment that follows raises PALLETIZED_QTY on the caller's line object itself.
            // That is the only record of progress, and CalcUnPalletized and IsEnough see it on
            // every later call.
            model.PACK_ID = detail.PACK_ID;

            //保存进度
            detail.PALLETIZED_QTY += palletizeQty;
            return model;
        }

        /// <summary>
        /// 检查订单明细可用数量要大于0
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private bool IsEnough(v_receipt_detail_list detail)
        {
            return CalcUnPalletized(detail) > 0;
        }

        /// <summary>
        /// 计算剩余待码盘数量
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private decimal CalcUnPalletized(v_receipt_detail_list detail)
        {
            // Used throughout as the quantity still open for palletizing, derived by
            // CommonMethod.GetDecReduce from the expected, palletized and received quantities.
            return CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.PALLETIZED_QTY, detail.RECEIVED_QTY);
        }

        /// <summary>
        /// 所选订单应属于同一货主,取第一个订单的货主
        /// </summary>
        public string OwnerId => receipts.First().OWNER_ID;

        /// <summary>
        /// 获取商品组装件信息
        /// </summary>
        private void CalcBomSkus()
        {
            var skuIds = skuDetails.Select((Func<v_receipt_detail_list, string>)((p) => p.SKU_ID)).Distinct().ToList();
            var skus = _repo.GetByQuery<v_sku_list>((p) => skuIds.Contains(p.SKU_ID));
            // Main and component SKUs are recognized by the SKU_UDF1 text values compared here.
            var orderMainSkuIds = skus.Where((Func<v_sku_list, bool>)((p) => p.SKU_UDF1 == "主件")).Select((Func<v_sku_list, string>)((p) => p.SKU_ID)).Distinct().ToList();
            var orderChildSkuIds = skus.Where((Func<v_sku_list, bool>)((p) => p.SKU_UDF1 == "组件")).Select((Func<v_sku_list, string>)((p) => p.SKU_ID)).Distinct().ToList();

            // OwnerId takes the first receipt's owner, so this filter covers every receipt only
            // when all share one owner, which CheckOwnerUnique enforces. An empty receipts list
            // makes First throw.
            var bomInfo = _repo.GetByQuery<bom>((p) => p.OWNER_ID == OwnerId && orderMainSkuIds.Contains(p.SKU_ID))
                .GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());
            // Stops when no BOM exists at all, or when any main SKU has more than one BOM header.
            CheckBoms(bomInfo);
            bomMainSkuIds = bomInfo.Keys.ToList();

            // Details are loaded only for main SKUs that passed CheckBoms, and each group is
            // ordered by component SKU.
            var bomdetails = _repo.GetByQuery<bom_detail>((p) => p.OWNER_ID == OwnerId && bomMainSkuIds.Contains(p.SKU_ID)).OrderBy(p => p.SKU_ID).ToList().GroupBy(p => p.SKU_ID)
              .ToDictionary(k => k.Key, v => v.OrderBy(p => p.COMPONENT_SKU_ID).ToList());
            bomDetails = bomdetails;
            bomChildSkuIds = bomdetails.SelectMany(p => p.Value.Select(s => s.COMPONENT_SKU_ID)).Distinct().ToList();
        }

        private void CheckBoms(Dictionary<string, List<SCM.WMS7.Model.Models.bom>> boms)
        {
            if (boms == null || !boms.Any())
            {
                throw new BusinessException(C.R("组装件不存在或已删除,请检查!"));
            }
            else if (boms.Any(v => v.Value.Count > 1))
            {
                // Every main SKU code with more than one BOM header is listed in a single message.
                var skuCodes = boms.Where(v=>v.Value.Count>1).Select(p => p.Key).ToList();
                throw new BusinessException(C.R($"组装件{string.Join(",", skuCodes)}存在多个组装件,请检查!"));
            }
        }

        private void CheckDetailsExists()
        {
            if (skuDetails == null || !skuDetails.Any())
            {
                throw new BusinessException(C.R("没有符合条件的码盘明细,请检查!"));
            }

        }
        /// <summary>
        /// 检查仅支持开放、到货、部分码盘状态的订单进行码盘
        /// </summary>
        private void CheckReceiptStatus()
        {

            var statuss = new List<int>
            {
                ReceiptStatus.New,
                ReceiptStatus.Arrival,
                ReceiptStatus.PartPalletized,

            };
            // One receipt outside these statuses rejects the whole selection.
            if (receipts.Any(p => !statuss.Contains(p.RECEIPT_STATUS_SC)))
            {
                throw new BusinessException(C.R("仅支持开放、到货、部分码盘状态的订单进行码盘,请检查!"));
            }
        }

        /// <summary>
        /// 检查订单存在性
        /// </summary>
        private void CheckReceiptExists()
        {

            // Only the counts are compared; the message lists the requested ids that are absent
            // from the loaded receipts.
            if (receiptIds.Count != receipts.Count)
            {
                throw new BusinessException(C.R($"订单{string.Join(",", receiptIds.Except(receipts.Select(p => p.RECEIPT_ID).ToList()))}不存在或者已删除,请检查!"));
            }

        }

        /// <summary>
        /// 检查货主唯一性
        /// </summary>
        private void CheckOwnerUnique()
        {
            // Zero receipts also fail this check, since the distinct count is then 0.
            if (receipts.Select(p => p.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("所选订单货主不唯一,请检查!"));
            }
        }

        /// <summary>
        /// 检查入库订单是否包含码盘流程
        /// </summary>
        private void CheckPalletizeProcessExists()
        {
            // Process rows grouped by receipt. Each grouped receipt must include a step equal to
            // ReceiptStatus.Palletized, and all receipts that lack one are listed together.
            var processDic = processList.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());

            if (processDic.Any(v => !v.Value.Exists(p => p.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized)))
            {
                throw new BusinessException(C.R($"订单" + string.Join(",", processDic.Where(v => !v.Value.Exists(p => p.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized)).Select(s => s.Key).ToList()) + "入库订单中不存在码盘流程,请检查!"));
            }
        }
    }
}
