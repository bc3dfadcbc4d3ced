/*
 * Maintains lpn_bom rows, which record how many complete kits of a BOM the stock on one LPN can
 * make, together with a kit status. Save and RecalCulationCompleteInfo create or update a single
 * row keyed by BOM_ID and LPN_ID. RecalculateLpnBomInfo refreshes many rows at once and deletes
 * the ones left empty. Every path goes through CalculateCompleteInfo, which either takes a
 * supplied kit count or derives one from vinventory stock via GetCompleteSetQty, then sets the
 * status with GetCompleteSetStatus. Writes are committed through _unitofWork, except when
 * SetUnitOfWorkWrap has supplied a wrap: RecalCulationCompleteInfo then inserts through the wrap
 * and does not commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBEntity;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Xml;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.WebApp;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using SCM.Contract.Configration.IService;
using SCM.WMS7.Service.Common.XmlRuleConfigration;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using System.Data;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Api;
using Dapper;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 套件档表service
    /// </summary>
    public partial class LpnBomService : BaseService, ILpnBomService
    {
        #region Init

        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Shared unit of work, committed at the end of Save and RecalculateLpnBomInfo, and at the
        /// end of RecalCulationCompleteInfo when no wrap is set.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        public LpnBomService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
        }

        /// <summary>
        /// Optional outer unit of work; when set, RecalCulationCompleteInfo inserts new rows
        /// through it and skips its own commit.
        /// </summary>
        private Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// True once SetUnitOfWorkWrap has been given a non-null wrap.
        /// </summary>
        public bool IsEnableUnitOfWorkWrap => _unitOfWorkWrap != null;

        public void SetUnitOfWorkWrap(Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            _unitOfWorkWrap = unitOfWorkWrap;
        }

        private List<receipt_detail_history> _rdhs;

        private readonly decimal ZERO_COMPLETE_QTY = 0M;

        /// <summary>
        /// The half-kit marker added to the kit count when components are stocked but do not make
        /// a further full kit (GetCompleteSetStatus reads a fraction as PartialSet).
        /// </summary>
        private readonly decimal HALF_COMPLETE_QTY = 0.5M;

        public void SetRdhs(List<receipt_detail_history> rdhs)
        {
            _rdhs = rdhs;
        }

        /// <summary>
        /// Fills common model fields in two passes: first CommonMethod's fill using the work
        /// context, then the base service's fill. It runs again after each recalculation, so edited
        /// rows also get refreshed fields.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        #endregion

        /// <summary>
        /// Runs the dynamic search over lpn_bom and maps each result to LpnBomQueryDTO.
        /// </summary>
        public List<LpnBomQueryDTO> SearchLpnBoms(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<lpn_bom, LpnBomQueryDTO>(seachParameters);
        }

        private void CheckNull(LpnBomEditDTO lpnBomEdityDTO)
        {
            // Both halves of the composite key are required, because Save looks up the row by
            // BOM_ID and LPN_ID together.
            if (string.IsNullOrEmpty(lpnBomEdityDTO.BOM_ID) || string.IsNullOrEmpty(lpnBomEdityDTO.LPN_ID))
                throw new BusinessException(C.R("LpnBomService_00001").FormatStr("BOM_ID", "LPN_ID"));
        }

        private void Create(LpnBomEditDTO lpnBomEdityDTO, bool IsCalculateStatus = true)
        {
            var ora = new lpn_bom();
            WmsAutoMapper.Mapper.Map(lpnBomEdityDTO, ora);
            
            if (IsCalculateStatus)
            {
                CalculateCompleteInfo(ora);
            }
            
            AutoFillModelData(ora);
            // Only new rows pass through ConvertNULL; Save's update path maps and updates without
            // it.
            CommonMethod.ConvertNULL(ora, true);
            // The insert is waited on synchronously; Save commits it afterwards.
            this._repo.InsertAsync(ora).Wait();
        }

        /// <summary>
        /// Upserts one lpn_bom by its composite key. With IsCalculateStatus false, the kit count
        /// and status carried by the DTO are kept. Otherwise they are recomputed from stock after
        /// mapping, overriding the DTO's values.
        /// </summary>
        public void Save(LpnBomEditDTO lpnBomEdityDTO, bool IsCalculateStatus = true)
        {
            //检查非空
            CheckNull(lpnBomEdityDTO);

            lpn_bom lpnBom = _repo.GetByIDAsync<lpn_bom>(new object[] { lpnBomEdityDTO.BOM_ID, lpnBomEdityDTO.LPN_ID }).Result;
            if (lpnBom == null)
            {
                Create(lpnBomEdityDTO, IsCalculateStatus);
            }                
            else
            {
                WmsAutoMapper.Mapper.Map(lpnBomEdityDTO, lpnBom);
                
                if (IsCalculateStatus)
                {
                    CalculateCompleteInfo(lpnBom);
                }

                AutoFillModelData(lpnBom);
                _repo.Update(lpnBom);
            }            

            // One commit covers both the insert path and the update path.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 计算齐套信息
        /// </summary>
        /// <param name="lpnBom"></param>
        /// <param name="CompleteSetQty"></param>
        private void CalculateCompleteInfo(lpn_bom lpnBom,decimal CompleteSetQty = 0)
        {
            // A positive supplied count is used as is; zero (the default) or a negative value
            // means the count is derived from stock. The status is always re-derived from the
            // resulting count.
            lpnBom.COMPLETE_SET_QTY = CompleteSetQty > decimal.Zero ? CompleteSetQty : GetCompleteSetQty(lpnBom);
            lpnBom.COMPLETE_SET_STATUS = GetCompleteSetStatus(lpnBom);
            AutoFillModelData(lpnBom);
        }

        /// <summary>
        /// The available stock of the BOM's component SKUs on the pallet (the owner's stock on lpnBom.LPN_ID), one row per
        /// stock row.
        /// </summary>
        private List<CompleteInventoryInfo> GetCompleteInventory(lpn_bom lpnBom, List<string> skuIds)
        {
            // Only rows with positive AVAILABLE_QTY are returned, so a component with zero stock
            // counts as missing in GetCompleteSetQty.
            return _repo.GetQueryableByQuery<vinventory>(x => x.LPN_ID == lpnBom.LPN_ID && x.OWNER_ID == lpnBom.OWNER_ID && skuIds.Contains(x.SKU_ID) && x.AVAILABLE_QTY > 0)
                .Select(x => new CompleteInventoryInfo { SKU_ID = x.SKU_ID, AVAILABLE_QTY = x.AVAILABLE_QTY })
                .ToList();
        }

        /// <summary>
        /// 获取齐套数
        /// </summary>
        /// <param name="lpnBom"></param>
        /// <returns></returns>
        public decimal GetCompleteSetQty(lpn_bom lpnBom)
        {
            //bom组成明细
            var bomDetails = _repo.GetByQueryAsync<bom_detail>(x => x.BOM_ID == lpnBom.BOM_ID, true, true).Result;
            // One id per BOM detail row, so skuIds.Count is the number of component rows; the
            // number of stocked SKUs is compared with it below.
            var skuIds = bomDetails.Select(x => x.COMPONENT_SKU_ID).ToList();
            List<CompleteInventoryInfo> inventorys = GetCompleteInventory(lpnBom, skuIds);

            // No stock of any component gives a count of 0.
            if (StringHelper.IsEmpty(inventorys))
                return ZERO_COMPLETE_QTY;

            var CompleteSkuNum = inventorys.Select(x => x.SKU_ID).Distinct().Count();

            // Some components are stocked but not all of them, which is reported as the 0.5
            // half-kit marker.
            if (CompleteSkuNum < skuIds.Count)
            {
                if (CompleteSkuNum <= 0)
                    return ZERO_COMPLETE_QTY;

                return HALF_COMPLETE_QTY;
            }

            //合并库存 by sku 
            inventorys = inventorys.GroupBy(x => x.SKU_ID).Select(x => new CompleteInventoryInfo() { SKU_ID = x.Key, AVAILABLE_QTY = x.Sum(y => y.AVAILABLE_QTY) }).ToList();

            // For each component this takes floor(stock / BOM_QTY), and the smallest result is the
            // number of whole kits. Example: a BOM needs A×2 and B×1, with stock A=5 and B=3; this
            // gives 2 and 3, so 2 kits.
            var minCompleteQty = bomDetails.Select(x =>
            {
                var skuQty = inventorys.Where(y => y.SKU_ID == x.COMPONENT_SKU_ID).Sum(a => a.AVAILABLE_QTY);
                return Math.Floor(CommonMethod.GetDecDivide(skuQty, x.BOM_QTY));
            }).Min();

            //不足齐套数调减库存
            inventorys.ForEach(i =>
            {
                // Uses the first detail row for the SKU and removes the stock the whole kits
                // consume. In the example, A keeps 5-4=1 and B keeps 3-2=1.
                var skuBomQty = bomDetails.FirstOrDefault(x => x.COMPONENT_SKU_ID == i.SKU_ID).BOM_QTY;
                //齐套调减
                i.AVAILABLE_QTY -= CommonMethod.GetDecMultiply(minCompleteQty, skuBomQty);
            });

            // Any stock left after the whole kits adds the half marker. The example returns 2.5,
            // while stock A=4 and B=2 would return exactly 2.
            if (minCompleteQty >= decimal.One)
            {
                if (inventorys.Any(x => x.AVAILABLE_QTY > decimal.Zero))
                    return minCompleteQty + HALF_COMPLETE_QTY;
                else
                    return minCompleteQty;
            }
            else
            {
                // Every component is stocked, yet not enough for one kit, so only the half marker
                // is returned.
                return HALF_COMPLETE_QTY;
            }
        }

        /// <summary>
        /// 获取齐套状态
        /// </summary>
        /// <param name="lpnBom"></param>
        /// <returns></returns>
        public int GetCompleteSetStatus(lpn_bom lpnBom)
        {
            // Any count below one kit, including the 0.5 marker on its own, gives the status
            // Uniform.
            if (lpnBom.COMPLETE_SET_QTY < 1)
                return CompleteSetStatus.Uniform;

            // A fractional count of one or more, such as 2.5, gives PartialSet; a whole number
            // such as 2 falls through to CompleteSet.
            if (lpnBom.COMPLETE_SET_QTY % 1 != 0)
                return CompleteSetStatus.PartialSet;

            return CompleteSetStatus.CompleteSet;
        }

        private void CheckReceivingCompleteQty(decimal addCompleteQty)
        {
            // Rejects a negative incoming kit count. Zero passes and later makes
            // CalculateCompleteInfo derive the count from stock.
            if (addCompleteQty < 0)
                throw new BusinessException(C.R("LpnBomService_00002"));
        }

        /// <summary>
        /// 重算齐套信息
        /// </summary>
        /// <param name="completeInfo"></param>
        public void RecalCulationCompleteInfo(CompleteInfo completeInfo)
        {
            CheckReceivingCompleteQty(completeInfo.COMPLETE_QTY);

            var bom = _repo.GetByID<bom>(completeInfo.BOM_ID);

            // Looks up the existing row by BOM_ID and LPN_ID. If none exists, a new row is built
            // from the bom header's id, owner and assembly part name.
            var lpnBom = _repo.GetByID<lpn_bom>(completeInfo.BOM_ID, completeInfo.LPN_ID);
            if (lpnBom == null)
            {
                lpnBom = new lpn_bom()
                {
                    BOM_ID = bom.BOM_ID,
                    LPN_ID = completeInfo.LPN_ID,
                    OWNER_ID = bom.OWNER_ID,
                    BOM_NAME = bom.BOM_ID,
                    ASSEMBLY_PART_NAME = bom.ASSEMBLY_PART_NAME
                };

                // A positive COMPLETE_QTY is stored as the new row's count; zero derives the count
                // from stock.
                CalculateCompleteInfo(lpnBom, completeInfo.COMPLETE_QTY);
                AutoFillModelData(lpnBom);
                CommonMethod.ConvertNULL(lpnBom, true);
                //可视化出库多次入库
                if (IsEnableUnitOfWorkWrap)
                {
                    // With a wrap set, the insert goes through the wrap and no commit happens in
                    // this method.
                    _unitOfWorkWrap.Insert(lpnBom);
                }
                else
                {
                    _repo.Insert(lpnBom);
                }
                
            }
            else
            {
                decimal ToCalculateQty = 0;
                //累加更新

                switch (completeInfo.COMPLETE_TYPE)
                {
                    case CompleteSetReceivingType.FromPallet:
                        // FromPallet adds the incoming count to the stored one. For example, 2
                        // stored plus 1.5 received gives 3.5, whose status is PartialSet.
                        ToCalculateQty = CommonMethod.GetDecPlus(lpnBom.COMPLETE_SET_QTY, completeInfo.COMPLETE_QTY);
                        break;
                    case CompleteSetReceivingType.MixPallet:
                        // MixPallet replaces the stored count with the incoming one; an incoming 0
                        // makes the count be recomputed from stock.
                        ToCalculateQty = completeInfo.COMPLETE_QTY;
                        break;
                    // Any other type leaves 0, so the count is recomputed from stock.
                    default:
                        break;
                }

                CalculateCompleteInfo(lpnBom, ToCalculateQty);
            }

            if (!IsEnableUnitOfWorkWrap)
                _unitofWork.Commit();
        }

        /// <summary>
        /// 统计LPN中的
        /// </summary>
        /// <param name="lpnIds"></param>
        /// <param name="bomIds"></param>
        public void RecalculateLpnBomInfo(List<string> lpnIds = null, List<string> bomIds = null)
        {
            // Builds the filter from whichever lists are given. A null list adds no condition, so
            // a call with no arguments recalculates every lpn_bom row.
            var lambda = new DefaultLambdaExpression<lpn_bom>();
            if (lpnIds != null)
                lambda.Contains("LPN_ID", lpnIds);
            if (bomIds != null)
                lambda.Contains("BOM_ID", bomIds);
            var allLpnBoms = _repo.GetByQueryAsync<lpn_bom>(lambda.GetExpression(), true, false).Result;
            foreach (var item in allLpnBoms)
            {
                // Always recomputes from stock, ignoring the stored count.
                CalculateCompleteInfo(item);
                // Rows with no kits in stock and none allocated or picked are deleted; the other
                // rows keep their refreshed values.
                if (item.COMPLETE_SET_QTY <= decimal.Zero && item.ALLOCATED_SET_QTY <= decimal.Zero && item.PICKED_SET_QTY <= decimal.Zero)
                {
                    _repo.Delete(item);
                }
            }
            // A single commit is issued after all rows have been processed.
            _unitofWork.Commit();
        }
    }
}
