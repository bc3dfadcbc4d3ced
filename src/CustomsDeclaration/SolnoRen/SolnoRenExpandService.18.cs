using Microsoft.AspNetCore.Mvc;
using Quantum.Framework.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.Contract.Common.WMS7;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Util;
using SCM.WMS7.Service.RelocationPlanning;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.PreWave;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        private class PackingOptions
        {
            public bool ForceNewload { get; set; }

            public bool IsReviewGenLoad { get; set; }
        }

        #region LPN InvMove

#if CANNOT_COMPILE // nothing in the tree calls it; the location suggestion SolnoRenService.GetInvMoveSuggestLocs it calls is not in the tree
        /// <summary>
        /// Moves the whole pallet's stock to toloc, or to a suggested location, while holding a
        /// lock keyed "LPN:" plus the pallet id.
        /// </summary>
        public string InvMoveCreateAndExecProcess(InvMoveEditDTO invMoveEditDTO, string lpn, string loc, string toloc, InvMoveOptions options)
        {
            #region 锁LPN
            var lockLpn = FunctionStatusProxyService.QuantumLockManagerProxy
                .GetQuantumLockManager("InvMoveCreateAndExecProcess");
            string result;

            try
            {

                lockLpn.Init(null, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, "LPN:" + lpn);
                lockLpn.Lock();
                #endregion

                var svc = unity.Resolve<SolnoRenService>();

                // A null or empty loc matches the pallet at any location.
                var vinvsRepo = repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpn
                && x.INV_QTY > 0
                && (string.IsNullOrEmpty(loc) || loc == x.LOC));

                var vinvs = vinvsRepo.ToList();

                // This runs before the suggestion step below, which takes its SKU from the first
                // row only.
                CheckLpnInvs(lpn, vinvs);

                // Null AVAILABLE_QTY rows add nothing, and an all-null list gives 0. For example,
                // 5, null and 3 sum to 8. Rows are selected by INV_QTY > 0 but measured by
                // available quantity.
                var qty = vinvs.Sum(x => x.AVAILABLE_QTY) ?? 0;
                if (string.IsNullOrEmpty(toloc))
                {
                    // A location is suggested only when the caller gave none. It is sized for the
                    // whole available quantity under the first row's SKU.
                    toloc = svc.GetInvMoveSuggestLocs(invMoveEditDTO.OWNER_ID, new List<InvMoveSkuInfoDTO>() {
                    new InvMoveSkuInfoDTO ()
                    {
                        SKU_ID =vinvs.FirstOrDefault().SKU_ID, LPN_ID=lpn,MOVE_QTY=qty
                    }
                });
                    CheckSuggestLocs(new List<string> { toloc }, lpn, vinvs.FirstOrDefault().SKU_ID);
                }

                var verfiyLocation = this.unity.Resolve<VerifyLocation>();
                // The hold check applies to the final target, whether given or suggested.
                verfiyLocation.VerifyIsHoldToLoc(invMoveEditDTO, options, toloc);

                var invMoveEditDetails = GenInvMoveDetails(vinvs, toloc, qty);

                var invMoveService = this.unity.Resolve<InvMoveServiceNew>();
                invMoveService.SetOptions(options);
                result = invMoveService.CreateAndOneClickProcess(invMoveEditDTO, invMoveEditDetails, invMoveEditDTO.MOVE_STATUS_SC);
            }
            finally
            {
                // The LPN lock is released here even when a check or the move throws.
                lockLpn.Dispose();
            }
            return result;
        }
#endif

        #endregion

        #region 波次 拣货单

        /// <summary>
        /// 打印波次拣货单
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<dynamic> GetWavePickInfo(string waveId)
        {
            var ordersQueryable = unitofWork.DataContext.v_shipping_pick_list;
            var skusQueryable = unitofWork.DataContext.skus;

            // The inner join drops pick lines whose SKU has no skus row. Lines are kept only where
            // the SKU's COUNTRY_OF_ORIGIN equals the user's USERINFO_UDF1.
            var result = ordersQueryable.Join(skusQueryable, orderitem => orderitem.SKU_ID,
               skuinfo => skuinfo.SKU_ID, (orderitem, skuinfo) => new { orderitem, skuinfo })
             .Where(h => h.orderitem.WAVE_ID == waveId)
              .Where(h => h.skuinfo.COUNTRY_OF_ORIGIN== this.LoginUser.USERINFO_UDF1)
              .Select(h => new
              {
                  h.orderitem.SHIPPING_ORDER_ID,
                  h.orderitem.SKU_ID,
                  h.orderitem.PICKED_QTY,
                  h.orderitem.LOC,
                  h.orderitem.TO_LOC,
                  h.orderitem.LPN_ID,
                  h.orderitem.TO_LPN_ID
              }).ToList<dynamic>();

            return result as List<dynamic>;
        }


        #endregion

        #region 取消入库

        public void CompleteCancelReceiving(string receiptId, List<string> lpnIds)
        {
            #region 锁LPN

            var quantumLockLpnParam = FunctionStatusProxyService.QuantumLockManagerProxy
                .GetQuantumLockManager("CompleteCancelReceiving");
           try{

            quantumLockLpnParam.SetWhId(CommonMethod.GetWhGid(this.unity));
            foreach (var lpn in lpnIds)
            {
                // Every LPN is locked without waiting through the same manager, and all are freed
                // by the single Dispose below. An empty list takes no lock.
                quantumLockLpnParam.Init(null, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, "LPN:" + lpn);
            quantumLockLpnParam.Lock();
            }
            var reciptb = repo.GetByID<receipt>(receiptId);
            // Only PI01 receipts get their pallet BOM recalculated.
            if (reciptb.RECEIPT_TYPE_SC == "PI01")
            {
                this.unity.Resolve<ILpnBomService>().RecalculateLpnBomInfo(lpnIds); //工厂良品退料业务流程-实物工单
            }
           }
           finally
           {
                quantumLockLpnParam.Dispose();  
           }
            #endregion
        }
        #endregion

        #region  按包检
        /// <summary>
        /// 按包检检查
        /// </summary>
        /// <param name="datas"></param>
        public void CheckSaveSkuExtend(List<SkuExtendEditDTO> datas)
        {
            var skuExtendProcess = this.unity.Resolve<SkuExtendProcess>();
            skuExtendProcess.SetIsExist(true);
            foreach (var item in datas)
            {
                skuExtendProcess.Exceute(item);
            }
        }
        /// <summary>
        /// 按包检导入
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> SaveSkuExtend(List<SkuExtendEditDTO> datas)
        {
            var appService = this.unity.Resolve<SkuExtendAppService>();
            var skuExtendProcess = this.unity.Resolve<SkuExtendProcess>();
            // Both lists keep the input order and duplicates, pairing owner and SKU by index.
            var ownIds = datas.Select(x => x.OWNER_ID).ToList();
            var skuIds = datas.Select(x => x.SKU_ID).ToList();
            skuExtendProcess.Init(ownIds,skuIds);//预删除
            appService.SetAdditionalProcess(skuExtendProcess);
            return appService.BatchImport(datas);
        }
        #endregion
        #region 波次生成工单
        /// <summary>
        /// 波次生成工单
        /// </summary>
        /// <param name="param"></param>
        [HttpPost]
        public void AutoCallNewWaveTemplateCreatOrderAndStockup(AutoGeneratingWaveOrderAndStockupDTO param)
        {
            // Empty entries are dropped, so "A,,B" yields A and B. An empty value yields no
            // templates and no locks.
            var templateCodes = param.WAVE_TEMPLATE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var quantumLockOrderParam = FunctionStatusProxyService.QuantumLockManagerProxy
                   .GetQuantumLockManager("AutoCallNewWaveTemplateCreatOrderAndStockup");

              try
              {

            quantumLockOrderParam.SetWhId(CommonMethod.GetWhGid(this.unity));

            foreach (var item in templateCodes)
            {
                // Each template code is its own lock key, retried three times, so two runs cannot
                // build orders from the same template at once.
                quantumLockOrderParam.Init(item, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null);
                quantumLockOrderParam.Lock();
            }
            var autoGeneratingWaveOrderAndStockup = this.unity.Resolve<AutoGeneratingWaveOrderAndStockup>();
            autoGeneratingWaveOrderAndStockup.SetRequest(param);
            autoGeneratingWaveOrderAndStockup.Execute();     
              }
              finally
              {
                    quantumLockOrderParam.Dispose();  
              }
        }
        #endregion


    }
}
