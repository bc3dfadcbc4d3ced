/*
 * Handles inventory count details, location grids and receipt and lot lookups, all through the
 * shared repository `_repo` and unit of work `_unitofWork`, with other services resolved from
 * `_unity`. Count-detail methods load `inv_count_detail` rows, change them in memory and persist
 * them with `_unitofWork.Commit()`. Where `InvInfoService` is also called, the commit runs first,
 * so local changes are saved before the first-count batch save. `GetLocCloumnNoByLoc` builds a
 * row-by-column grid of cell labels for a location and pairs each cell with an LPN holding stock
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public void UpdateInvCountSubmitFlag(string id,bool IsComplate,List<decimal> LineIDs)
        {
            var _invInfoService = _unity.Resolve<InvInfoService>();
            
            // Only lines of this count that are in `LineIDs` and have status 10 are loaded.
            var countDetails =
                _repo.GetByQuery<inv_count_detail>(a => id== a.INVCOUNT_ID &&LineIDs.Contains(a.LINE_ID)&& a.INVCOUNT_STATUS_SC == 10,
                    true);
            // With no matching lines, nothing is flagged, committed or saved.
            if(countDetails!=null && countDetails.Count>0){
                string strJson = string.Empty;
            
                countDetails.Select(d => d.LINE_ID);
                List<InvCountDetailEditDTO> dtos = new List<InvCountDetailEditDTO>();
                // The DTO copies have null quantities replaced with 0, while the entities keep
                // their stored values.
                Mapper.Map(countDetails,dtos);
                dtos.ForEach(d =>
                {
                    d.INV_QTY = d.INV_QTY ?? 0;
                    d.COUNT_QTY = d.COUNT_QTY ?? 0;
                });
                countDetails.ForEach(d =>
                {
                    // Each loaded line gets `IC_DUDF8` set to "Y", and the commit below persists
                    // it.
                    d.IC_DUDF8 = "Y";
                });
                _unitofWork.Commit();
                // The batch save runs after the commit, so the "Y" flag is already stored when it
                // starts.
                _invInfoService.BatchSaveInvCountDetail2(dtos,"FST");
            }
        }
        
        
        public void SetUserInvCountDetail(string InvCountId ,List<decimal> LineIDs)
        {
            var countDetails =
                _repo.GetByQuery<inv_count_detail>(a => InvCountId== a.INVCOUNT_ID,
                    true);
            // A null or empty `LineIDs` leaves every line of the count selected for stamping.
            if (LineIDs!=null && LineIDs.Count>0)
            {
                countDetails=countDetails.FindAll((d) =>
                {
                    return LineIDs.Contains(d.LINE_ID);
                });
            }

            // One timestamp is shared by all lines, so their entries match.
            var dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            countDetails.ForEach(d =>
            {
                // Appends the user name to a comma-separated list, so "userA" becomes
                // "userA,userB". A null `LoginUser` adds an empty entry.
                d.IC_DUDF3 = d.IC_DUDF3 + (!string.IsNullOrEmpty(d.IC_DUDF3)?",":"") + LoginUser?.UserName;
                // The time list grows in step with the user list, one entry per call.
                d.IC_DUDF4 = d.IC_DUDF4 + (!string.IsNullOrEmpty(d.IC_DUDF4)?",":"") + dateStr;
            });

            _unitofWork.Commit();
        }

        public object GetLocCloumnNoByLoc(string locID)
        {
            var loc=_repo.Get<location>(p => p.LOC == locID,false);

            // The setting is JSON whose `min` value selects the cell order.
            var json = CacheMethod.GetSysSetting("SYS-DALBEDEX-10007", _unity).VALUE;
            var colMin = JsonConvert.DeserializeObject<dynamic>(json);

            // Only LPNs with positive stock at this location are candidates for a cell.
            var lpnIDList = _repo.GetQueryableByQuery<vinventory>(p => p.LOC == loc.LOC&& p.INV_QTY>0,false).Select(p => p.LPN_ID).Distinct().ToList();
            var lpns = _repo.GetByQuery<lpn>(p => lpnIDList.Contains(p.LPN_ID),
                true);

            var strList = new List<object>();
            var row = Convert.ToInt32(loc.ROW);
            var col = Convert.ToInt32(loc.COLUMN);
            // With ROW=2 and COLUMN=3, true yields [[1-1,1-2,1-3],[2-1,2-2,2-3]]. False walks
            // backwards, yielding [[2-3,2-2,2-1],[1-3,1-2,1-1]].
            if (Convert.ToBoolean(colMin.min))
            {
                for (int i = 1; i <= row; i++)
                {
                    var iCol = new List<object>();
                    for (int j = 1; j <= col; j++)
                    {
                        var no=string.Format("{0}-{1}", i, j);
                        // An LPN fills a cell when its `LPN_UDF1` equals the cell label. The first
                        // match wins, and `lpnID` is null if none matches.
                        var lpn=lpns.FirstOrDefault(d => d.LPN_UDF1 == no);
                        var obj = new
                        {
                            no,lpnID=lpn?.LPN_ID
                        };
                        
                        iCol.Add(obj);
                    }
                    
                    strList.Add(iCol);
                }
            }
            else
            {
                for (int i = row; i >= 1; i--)
                {
                    var iCol = new List<object>();
                    for (int j = col; j >= 1; j --)
                    {
                        
                        var no=string.Format("{0}-{1}", i, j);
                        
                        var lpn=lpns.FirstOrDefault(d => d.LPN_UDF1 == no);
                    
                        var obj = new
                        {
                            no,lpnID=lpn?.LPN_ID
                        };
                        iCol.Add(obj);
                    }
                    
                    strList.Add(iCol);
                }
            }

            return strList;
        }

        /// <summary>
        /// 添加初盘单(盘点界面手动录入)
        /// </summary>
        /// <param name="INVCOUNT_ID"></param>
        /// <param name="detailDTOs"></param>
        public void AddInvCountDetailFST(string INVCOUNT_ID, List<SaveInvCountDetailEditDTO> detailDTOs)
        {
            var _invInfoService = _unity.Resolve<InvInfoService>();
            
            var inv_cout = _repo.Get<inv_count>(d => d.INVCOUNT_ID == INVCOUNT_ID,false);

            // Each entered line becomes an inventory row for first-count generation.
            var inv = base.Mapper.Map<List<SaveInvCountDetailEditDTO>, List<InventoryDTO>>(
                detailDTOs
            );
            
                 
            var skuID =
                detailDTOs.Select(d=>d.SKU_ID);
            
            // SKUs are loaded in one query to supply each row's `PACK_ID`. A SKU with no match
            // leaves it null.
            var packList = _repo.GetByQuery<sku>(d => skuID.Contains(d.SKU_ID), true);
            
            inv.ForEach(d =>
            {
                d.PACK_ID = packList.FirstOrDefault(s=>s.SKU_ID==d.SKU_ID)?.PACK_ID;
                // Every row is marked "OK" whatever was entered.
                d.SKU_PROPERTY = "OK";
            });
            
          
                // The count ID and owner come from the count header, not from the entered lines.
                _invInfoService.GenFirstCountDetail2(inv_cout.INVCOUNT_ID, inv_cout.OWNER_ID, null, null, inv, false, "");//生成初盘
            
        }

        /// <summary>
        /// 获取单据明细
        /// </summary>
        /// <param name="receiptID"></param>
        /// <returns></returns>
        public List<v_receipt_detail_list> GetReceiptDetailList(string receiptID)
        {
            return _repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_ID == receiptID, true);
        }
        /// <summary>
        /// 获取单据LPN
        /// </summary>
        /// <param name="receiptID"></param>
        /// <returns></returns>
        public List<receipt_detail_lpn> GetReceiptDetailLpnList(string receiptID)
        {
            return _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_ID == receiptID, true);
        }
        
        
        public List<lot_attribute_code> GetLotAttributeCodeList(string code)
        {
            // Returns the codes whose `GROUP_ID` equals `code`.
            return _repo.GetByQuery<lot_attribute_code>(d=>d.GROUP_ID== code, true);
        }
    }
    
}
