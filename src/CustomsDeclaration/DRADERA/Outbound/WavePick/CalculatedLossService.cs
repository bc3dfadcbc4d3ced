/*
 * Computes a loss quantity from pick details. SetData caches the SKU and its UDFs and registers
 * its pack, and then GetLossQty combines a case count with the loss value held in the SKU's
 * SKU_UDF1. Every calculation reads the owner and SKU of the first pick. SetData must precede
 * GetLossQty because it fills _picks and the caches those lookups need.
 */
using MySqlConnector;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick
{
    public class CalculatedLossService
    {

        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CalculatedLossService(CrudRepositoryBase repo, ISkuPackService skuPackService, CacheOwnerInfo cacheOwnerInfo)
        {
            this._repo = repo;
            this.skuPackService = skuPackService;
            this._cacheOwnerInfo = cacheOwnerInfo;
        }
        List<shipping_pick_detail> _picks;
        private ISkuPackService skuPackService;

        private CacheOwnerInfo _cacheOwnerInfo;

        /// <summary>
        /// Returns the same instance so the loss quantity can be read in one chained call.
        /// </summary>
        public CalculatedLossService SetData(List<shipping_pick_detail> picks)
        {
            // Rejects null or empty input, since every later step reads the first pick.
            if(picks==null|| !picks.Any())
            {
                throw new Exception("PICKING_DETAIL".R()+ "IS_NOT_NULL".R());
            }
            this._picks = picks;
            this._cacheOwnerInfo.AddSkus(picks.FirstOrDefault().SKU_OWNER_ID, picks.Select(s=>s.SKU_ID).Distinct().ToArray());
            this._cacheOwnerInfo.AddSkuUdfs(picks.FirstOrDefault().SKU_OWNER_ID, picks.Select(s => s.SKU_ID).Distinct().ToArray());
            // Registers only the first pick's pack, which is the pack GetCaseCount later
            // initialises.
            skuPackService.Register(new List<string>() { _cacheOwnerInfo.GetSku(picks.FirstOrDefault().SKU_OWNER_ID, picks.FirstOrDefault().SKU_ID).PACK_ID });
            return this;
        }

        public decimal GetLossQty()
        {
            // Passes the case count and the loss value to CommonMethod.GetDecMultiply.
            return CommonMethod.GetDecMultiply(this.GetCaseCount(), this.GetLossValue());
        }

        private decimal GetLossValue()
        {
            // Uses SKU_OWNER_ID, the owner the UDFs were cached under.
            var ownerId = this._picks.FirstOrDefault().SKU_OWNER_ID;
            var skuId = this._picks.FirstOrDefault().SKU_ID;
            var skuLoss = this._cacheOwnerInfo.GetSkuUdf(ownerId, skuId);
            // When no UDF row is cached, null is handed to ConvertString2Decimal.
            return CommonMethod.ConvertString2Decimal(skuLoss?.SKU_UDF1);
        }

        private int GetCaseCount()
        {
            var sku = this._cacheOwnerInfo.GetSku(this._picks.FirstOrDefault().SKU_OWNER_ID,this._picks.FirstOrDefault().SKU_ID);
            this.skuPackService.Init(sku.PACK_ID);
            decimal casePackQty = this.skuPackService.CasePack?.PACK_QTY ?? 0;
            // A pack without a positive case quantity cannot give a case count, so a
            // BusinessException naming the pack is raised.
            if (casePackQty <= 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}", "PACK_ID".R(), this.skuPackService.PackId, "NO_CASE_LEVEL_PACK".R()));
            }
            // Leaves out picks on locations from GetPcnLocs and divides allocated plus picked
            // quantity by the case size: 20 units at 12 per case gives 1.67.
            decimal value = this._picks.Where(x => !this.GetPcnLocs().Contains(x.LOC)).Sum(x => x.ALLOCATED_QTY + x.PICKED_QTY).GetValueOrDefault() / casePackQty;
            // Takes the floor and adds one, so 1.67 gives 2 and an exact 24/12 = 2 gives 3.
            return Convert.ToInt32(Math.Floor(value)) + 1;     
        }

        private List<string> GetPcnLocs()
        {
            string[] locId = this._picks.Select(x => x.LOC).Distinct().ToArray();
            // Builds one named parameter per distinct LOC, so locations A and B give IN
            // (@loc0,@loc1), and a null LOC is sent as DBNull.
            string[] paramNames = locId.Select((loc, i) => "@loc" + i).ToArray();
            object[] parameters = locId.Select((loc, i) => new MySqlParameter(paramNames[i], (object)loc ?? DBNull.Value)).ToArray<object>();
            // Returns the LOCs whose zone has Z_UDF1 equal to 'PCN', and a null result becomes an
            // empty list.
            return this._repo.SqlQuery("SELECT location.LOC FROM location JOIN zone ON location.ZONE_ID = zone.ZONE_ID WHERE zone.Z_UDF1 = 'PCN' " +
                $" AND  location.LOC IN ({string.Join(",", paramNames)})", parameters) ?? new List<string>();

        }
    }
}
