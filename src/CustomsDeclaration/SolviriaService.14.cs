using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.EFEx.WorkContextEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.WMS7.Service.Head;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Rtc;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Xls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        private void CheckMergeLpnData(List<InvMoveDetailEditDTO> moveDetails, List<vinventory> invDatas)
        {
            // All inventory involved must belong to one owner and one SKU.
            if ((from s in invDatas select s.OWNER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"{C.R("合托")}{C.R("OWNER_ID")}{C.R("FROM_NOTEQUAL_TO")}");
            }
            if ((from s in invDatas select s.SKU_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"{C.R("合托")}{C.R("SKU_ID")}{C.R("FROM_NOTEQUAL_TO")}");
            }
            var cahceOwnerData = Resolve<CacheOwnerInfo>();
            var skuPackService = Resolve<ISkuPackService>();
            var detail = moveDetails.First();
            // SKU_OWNER_ID takes precedence over OWNER_ID when it is not blank.
            var sku = cahceOwnerData.GetSku(string.IsNullOrWhiteSpace(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID, detail.SKU_ID);
            skuPackService.Init(sku.PACK_ID);
            var lpnPack = skuPackService.GetPackDetailData("4");
            if (lpnPack == null || lpnPack.PACK_QTY == null || lpnPack.PACK_QTY == 0)
            {
                throw new BusinessException($"{C.R("合托")}{C.R("SKU_ID")}{C.R("NO_LPN_LEVEL_PACK")}");
            }
            // The limit counts both the moved quantity and the stock already on TO_LPN_ID.
            var moveQty = moveDetails.Sum(s => s.MOVE_QTY) + invDatas.Where(w => w.LPN_ID == detail.TO_LPN_ID).Sum(s => s.INV_QTY);
            if (moveQty > lpnPack.PACK_QTY)
            {
                throw new BusinessException(C.R("TO_LPN_QTY_NOT_GREATERTHAN_SKU_LPN_PACK_QTY"));
            }
        }

        private void LpnMoveCheckLpnLevelQty(List<InvMoveDetailEditDTO> moveDetails, List<vinventory> inventorys)
        {
            var cahceOwnerData = Resolve<CacheOwnerInfo>();
            var ownerId = moveDetails.First().OWNER_ID;
            cahceOwnerData.AddOwners(new[] { ownerId });
            // SKUs are looked up under the owner's SKU_OWNER_ID, not the owner itself.
            var skuOwnerId = cahceOwnerData.GetOwner(ownerId).SKU_OWNER_ID;
            cahceOwnerData.AddSkus(moveDetails.First().OWNER_ID, moveDetails.Select(s => s.SKU_ID).Distinct().ToArray());

            var skuPackService = Resolve<ISkuPackService>();
            // Packs for every SKU are registered up front, before the per-SKU Init calls.
            skuPackService.Register2(moveDetails.Select(s => s.SKU_ID).Distinct().Select(s => cahceOwnerData.GetSku(skuOwnerId, s).PACK_ID).ToList());
            foreach (var group in moveDetails.GroupBy(g => g.SKU_ID))
            {
                var packId = cahceOwnerData.GetSku(skuOwnerId, group.Key).PACK_ID;
                skuPackService.Init(packId);
                var lpnPack = skuPackService.GetPackDetailData("4");
                // A missing, null or non-positive pack quantity at this level rejects the move.
                if (lpnPack == null || lpnPack.PACK_QTY == null || lpnPack.PACK_QTY <= 0)
                {
                    throw new BusinessException($"{C.R("PACK_ID")}:{packId},{C.R("NO_LPN_LEVEL_PACK")}");
                }
                // inventorys holds only the target pallet's rows, so the total is the incoming
                // quantity plus what the target already holds. For example, moving 30 + 20 onto a
                // pallet with 40 gives 90, which passes against a pack quantity of 100 and fails
                // against 80.
                var moveQty = group.Sum(s => s.MOVE_QTY) + inventorys.Where(w => w.SKU_ID == group.Key).Sum(s => s.INV_QTY);
                if (moveQty > lpnPack.PACK_QTY)
                {
                    throw new BusinessException($"{C.R("SKU_ID")}:{group.Key},{C.R("移动数量大于目标托级数量")}");
                }
            }
        }

#if CANNOT_COMPILE // never called and in no interface; CacheLocationData.ConvertLocToSysLoc, WholeLpnMoveLocCheck, GetInvDatasByLpn and WholeLpnMoveInvCheck are written nowhere in the tree
        /// <summary>
        /// 合托
        /// </summary>
        /// <param name="moveData">移动数据，TO_LPN_ID目标托，MOVE_QTY合托数量，要合并托LPN_ID</param>
        public void MergeLpn(InvMoveEditDTO moveData)
        {
            CheckMergeLpnInputData(moveData);
            using (var lockManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("MoveCreateAndOnKeyConfirm"))
            {
                lockManage.SetWhId(CommonMethod.GetWhGid(Unity));
                var lpns = moveData.DETAILS.Select(s => s.LPN_ID).Distinct().ToList();
                // The target pallet is locked together with every source pallet. All locks are
                // held until the using block is disposed, which covers the checks and the move.
                lpns.Add(moveData.DETAILS.First().TO_LPN_ID);
                foreach (var lpn in lpns)
                {
                    lockManage.Init(lpn, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    lockManage.Lock();
                }

                //坐标转换XY+高度转系统库位
                Resolve<CacheLocationData>().ConvertLocToSysLoc(moveData.DETAILS);
                moveData.DETAILS.ForEach(f => WholeLpnMoveLocCheck(new WholeLpnMoveDTO() { LOC = f.LOC, TO_LOC = f.TO_LOC, LPN_ID = f.TO_LPN_ID, MOVE_QTY = f.MOVE_QTY.GetValueOrDefault() }));
                var inventorys = GetInvDatasByLpn(lpns.ToArray());
                // Each pallet is checked separately, the target included.
                lpns.ForEach(f => WholeLpnMoveInvCheck(inventorys.Where(w => w.LPN_ID == f).ToList()));

                //校验Sku层级数量是否超过该级最大数
                LpnMoveCheckLpnLevelQty(moveData.DETAILS, inventorys.Where(w => w.LPN_ID == moveData.DETAILS.First().TO_LPN_ID).ToList());

                var lpnDetailTypeService = Resolve<LpnDetailTypeService>();
                foreach (var grp in moveData.DETAILS.GroupBy(g => g.CASE_ID))
                {
                    lpnDetailTypeService.Init(grp.Key, null, 20);
                    lpnDetailTypeService.MergeLpn(grp.First().TO_LPN_ID, grp.Sum(s => s.MOVE_QTY).GetValueOrDefault());
                }
                // Case-level rows were already merged above, so details are now collapsed per
                // source pallet and location, with CASE_ID cleared and quantities summed. For
                // example, two cases of 5 and 7 from one pallet at one location become a single
                // detail of 12. The first detail of each group is changed in place.
                moveData.DETAILS = moveData.DETAILS.GroupBy(g => new { g.LPN_ID, g.LOC }).Select(s => { var tempDetail = s.First(); tempDetail.CASE_ID = null; tempDetail.MOVE_QTY = s.Sum(b => b.MOVE_QTY); return tempDetail; }).ToList();

                var invMove = Resolve<InvMoveServiceNew>();
                // With auto-commit off, the move is committed only through this.Commit below,
                // together with the case-level changes.
                invMove.SetAutoCommit(false);
                // The move reuses the inventory rows that were already loaded and checked above.
                invMove.SetInvMoveInvs(inventorys);
                invMove.CreateAndOneClickConfirm(moveData, moveData.DETAILS);
                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(t => t.Resolve<MessageTool>().SendEventLog(t));
                });
            }
        }
#endif


        /// <summary>
        /// 查仓库平台专用查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<WareHouseAndPlatformDTO> GetWareHouseAndPlatformDatas(SearchParameters search)
        {
            CommonMethod.SearchAddAuthAreaOrLoc<WareHouseAndPlatformDTO>(search, CommonMethod.GetWh(Unity));

            var repo = Resolve<WMSCrudRepository>();
            var sqlFormatter = @"SELECT a.*,b.WAVE_UDF1 FROM wave_pick_task_customer_split AS a JOIN wave AS b ON a.WAVE_ID = b.WAVE_ID ";
            // The aliases a and b tie search fields to the two joined tables.
            var dictTableMap = new Dictionary<string, Type>();
            dictTableMap.Add("a", typeof(wave_pick_task_customer_split));
            dictTableMap.Add("b", typeof(wave));
            CommonMethod.FullSearchParameter(search, dictTableMap);
            repo.AddParams(search);
            sqlFormatter = $"{sqlFormatter} WHERE {repo.GetParamsSql(false, " AND ")}";
            // CurrentPage starts at 1. For example, page 3 with size 20 gives LIMIT 40,20.
            sqlFormatter = $"{sqlFormatter} LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}";
            return repo.SqlQueryByParams<WareHouseAndPlatformDTO>(sqlFormatter);
        }

        /// <summary>
        /// 区域层与平台GridPort专用查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<WareHouseAndPlatformDTO> GetWareHouseAndPlatformGroupAareDatas(SearchParameters search)
        {
            CommonMethod.SearchAddAuthAreaOrLoc<WareHouseAndPlatformDTO>(search, CommonMethod.GetWh(Unity));

            var repo = Resolve<WMSCrudRepository>();
            var sqlFormatter = @"SELECT AREA_ID,WAVE_UDF1,GRID_PORT_ID FROM(
            SELECT a.AREA_ID, b.WAVE_UDF1, GROUP_CONCAT(DISTINCT a.GRID_PORT_ID ORDER BY a.GRID_PORT_ID) GRID_PORT_ID
            FROM wave_pick_task_customer_split AS a JOIN wave AS b ON a.WAVE_ID = b.WAVE_ID WHERE a.AREA_ID IS NOT NULL AND b.WAVE_UDF1 IS NOT NULL {0}
            GROUP BY a.AREA_ID, b.WAVE_UDF1) AS a";
            var dictTableMap = new Dictionary<string, Type>();
            dictTableMap.Add("a", typeof(wave_pick_task_customer_split));
            dictTableMap.Add("b", typeof(wave));
            CommonMethod.FullSearchParameter(search, dictTableMap);
            repo.AddParams(search);
            // Filters go into the inner query, after its own WHERE conditions and before GROUP BY,
            // so they restrict rows rather than groups.
            sqlFormatter = string.Format(sqlFormatter, repo.GetParamsSql(true, " AND "));
            sqlFormatter = $"{sqlFormatter} LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}";
            var data = repo.SqlQueryByParams<WareHouseAndPlatformDTO>(sqlFormatter);
            // Sequence numbers continue across pages, so page 3 with size 20 is numbered 41 to 60.
            int temp = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize + 1;
            data.ForEach(f => f.SEQ_NO = temp++);
            return data;
        }
    }
}
