/*
 * Returns one page of pound-detail records, each enriched with its matching receipt-detail LPN row
 * and LPN record. Repositories come from a container resolved for the given warehouse, and the
 * search parameters get area/location filtering before the paged query runs. All related rows for
 * the page are fetched in two batched queries up front. Each record is then joined to them in
 * memory while it is mapped to its DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.WebApp;
using Quantum.Framework.Extension;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Utility;
using System.Dynamic;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.VIEW;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Logging;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        public List<ReceiptPoundDetailQueryDTO> GetPoundDetail(SearchParameters queryparameters, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var data = new List<ReceiptPoundDetailQueryDTO>();
            // wh is passed by ref, so any value the container lookup assigns to it is what the
            // auth filter below receives.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var receiptdetaillpn = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptpound = unity.Resolve<CrudRepository<receipt_pound_detail>>();
            var repository =unity.Resolve<CrudRepository<lpn>>();

            // This must run before GetByPage, because anything it adds to queryparameters only
            // affects the paged query if it is already there.
            Common.CommonMethod.SearchAddAuthAreaOrLoc<receipt_pound_detail>(queryparameters, wh);
            var querydata = receiptpound.GetByPage(queryparameters, "").ToList();
            List<receipt_detail_lpn> receiptpounddetails = null;
            List<lpn> lpndetails = null;
            // On an empty page both lookup lists stay null and the loop adds nothing. Receipt IDs
            // and line IDs are filtered separately, so the batch can return pairs that are not on
            // the page. The exact pair is matched at the next lookup.
            if (querydata.Count>0)
            {
                var receiptids = querydata.Select(s =>s.RECEIPT_ID).Distinct().ToList();
                var lineids = querydata.Select(s => s.RDL_LINE_ID).Distinct().ToList();
                receiptpounddetails = receiptdetaillpn.GetByQuery(q => receiptids.Contains(q.RECEIPT_ID) && lineids.Contains(q.LINE_ID)).ToList();
                var lpnids = querydata.Select(s => s.LPN_ID).Distinct().ToList();
                lpndetails = repository.GetByQuery(q => lpnids.Contains(q.LPN_ID)).ToList();
            }
            foreach (var item in querydata)
            {
                var receiptpounddetaildto = new ReceiptPoundDetailQueryDTO();
                WmsAutoMapper.Mapper.Map<receipt_pound_detail, ReceiptPoundDetailQueryDTO>(item, receiptpounddetaildto);
                if (receiptpounddetails!=null)
                {
                    // Only the first row matching both receipt ID and line ID is used; any later
                    // duplicates are ignored.
                    var receiptpoundd = receiptpounddetails.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RDL_LINE_ID);
                    if (receiptpoundd != null)
                    {
                        receiptpounddetaildto = Common.CommonMethod.MapData<receipt_detail_lpn, ReceiptPoundDetailQueryDTO>(receiptpoundd, receiptpounddetaildto, null);
                        receiptpounddetaildto.RECEIPT_LINE_ID = receiptpoundd.RECEIPT_LINE_ID.ToString();
                    }
                }
                // The conversion runs after both mappings, so the LPN_ID used in the LPN lookup
                // below is the converted value.
                receiptpounddetaildto = receiptpounddetaildto.ToConvertValue();
                
                if (lpndetails != null)
                {
                    var lpnd = lpndetails.FirstOrDefault(f => f.LPN_ID == receiptpounddetaildto.LPN_ID);
                    if (lpnd!=null)
                    {
                        receiptpounddetaildto.LPN_DTO = WmsAutoMapper.Mapper.Map<lpn, LpnQueryDTO>(lpnd);
                    }
                    else
                    {
                        // An unmatched LPN gets a placeholder DTO with an empty LPN_ID rather than
                        // a null LPN_DTO.
                        receiptpounddetaildto.LPN_DTO = new LpnQueryDTO { LPN_ID = "" };
                    }
                }
                    
                data.Add(receiptpounddetaildto);

            }

            return data;
        }

    }
}
