/*
 * Builds a distribution summary for a set of LPNs, one row per customer, grid port, owner, LPN and
 * SKU, and lets the caller step through it by customer or SKU. Rows from ShippingDistributeDatas
 * are grouped and given pack-unit totals, then ordered by SEQ_NO and stamped with customer counts.
 * Groups with no DISTRIBUTE_QTY left are then dropped and the rest renumbered from 1. That new
 * SEQ_NO is the cursor for the customer step and then the SKU step, so both steps see only
 * unfinished rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.DataBase.Pagination;
using Quantum.FrameWorkCore.DataBase.Query;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Cloud;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Enum;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.External;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Warehouse;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WMS7Service;
using System.Net.Sockets;
using SCM.WMS7.Service.External.Lexinsight.DTO;
using Nest;
using Newtonsoft.Json;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        public List<ShippingDistributeDTO> SearchBulkCaseDistributeDatas(List<string> lpnIds, string customerid, string skuid, bool isPreCustomer, bool isNextCustomer, bool isNextSku)
        {
            // The second argument is passed as an empty string, so these rows come only from the
            // LPN list.
            var lpnsData = this.ShippingDistributeDatas(lpnIds, string.Empty);

            // Rows with PACK_QTY above 1 feed BULK_COUNT and SURPLUS_CASE_COUNT, and rows with
            // PACK_QTY 1 feed CASE_COUNT and SURPLUS_BULK_COUNT. For example, a PACK_QTY 12 row
            // with DISTRIBUTE 30 and DISTRIBUTED 6 gives BULK_COUNT floor(36/12)=3 and
            // SURPLUS_CASE_COUNT floor(30/12)=2. A PACK_QTY 1 row with 5 and 2 gives CASE_COUNT 7
            // and SURPLUS_BULK_COUNT 5. Division only runs on the PACK_QTY above 1 rows, so it
            // never divides by zero.
            var datas = lpnsData
                .GroupBy(a => new { a.CUSTOMER_ID, a.GRID_PORT_ID, a.OWNER_ID, a.LPN_ID, a.SKU_ID })
                .Select(g => new
                {
                    CUSTOMER_ID = g.Key.CUSTOMER_ID,
                    CUSTOMER_NAME = g.First().CUSTOMER_NAME,
                    GRID_PORT_ID = g.Key.GRID_PORT_ID,
                    OWNER_ID = g.Key.OWNER_ID,
                    SKU_ID = g.Key.SKU_ID,
                    SKU_NAME = g.First().SKU_NAME,
                    PACK_ID = g.First().PACK_ID,
                    UOM_ID = g.Any(c => c.PACK_QTY == 1) ? g.First(w => w.PACK_QTY == 1).UOM_ID : g.First().UOM_ID,
                    PACK_QTY = g.Any(c => c.PACK_QTY == 1) ? g.First(w => w.PACK_QTY == 1).PACK_QTY : g.First().PACK_QTY,
                    LPN_ID = g.First().LPN_ID,
                    SEQ_NO = g.First().SEQ_NO,
                    ORDER_QTY = g.Sum(s => s.ORDER_QTY),
                    BULK_COUNT = g.Any(c => c.PACK_QTY > 1) ? g.Where(w => w.PACK_QTY > 1).Sum(s => Math.Floor((s.DISTRIBUTE_QTY + s.DISTRIBUTED_QTY) / s.PACK_QTY)) : 0,
                    //非箱預配數量 + 非箱已轉出數量
                    CASE_COUNT = g.Any(c => c.PACK_QTY == 1) ? g.Where(w => w.PACK_QTY == 1).Sum(s => s.DISTRIBUTE_QTY + s.DISTRIBUTED_QTY) : 0,
                    DISTRIBUTE_QTY = g.Sum(s => s.DISTRIBUTE_QTY),
                    PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                    DISTRIBUTED_QTY = g.Sum(s => s.DISTRIBUTED_QTY),
                    SURPLUS_CASE_COUNT = g.Any(c => c.PACK_QTY > 1) ? g.Where(w => w.PACK_QTY > 1).Sum(s => Math.Floor(s.DISTRIBUTE_QTY / s.PACK_QTY)) : 0,
                    SURPLUS_BULK_COUNT = g.Any(c => c.PACK_QTY == 1) ? g.Where(w => w.PACK_QTY == 1).Sum(s => s.DISTRIBUTE_QTY) : 0,
                }).Select(s => new ShippingDistributeDTO()
                {
                    CUSTOMER_ID = s.CUSTOMER_ID,
                    CUSTOMER_NAME = s.CUSTOMER_NAME,
                    GRID_PORT_ID = s.GRID_PORT_ID,
                    OWNER_ID = s.OWNER_ID,
                    SKU_ID = s.SKU_ID,
                    SKU_NAME = s.SKU_NAME,
                    PACK_ID = s.PACK_ID,
                    UOM_ID = s.UOM_ID,
                    PACK_QTY = s.PACK_QTY,
                    LPN_ID = s.LPN_ID,
                    SEQ_NO = s.SEQ_NO,
                    ORDER_QTY = s.ORDER_QTY,
                    BULK_COUNT = s.BULK_COUNT,
                    CASE_COUNT = s.CASE_COUNT,
                    DISTRIBUTE_QTY = s.DISTRIBUTE_QTY,
                    DISTRIBUTED_QTY = s.DISTRIBUTED_QTY,
                    PICKED_QTY = s.PICKED_QTY,
                    PICKED_COMPLETE = s.DISTRIBUTE_QTY == 0 ? "Y" : "N",
                    SURPLUS_CASE_COUNT = s.SURPLUS_CASE_COUNT,
                    SURPLUS_BULK_COUNT = s.SURPLUS_BULK_COUNT,
                })
                .ToList();

            // Ordering must come before the renumbering below, which hands out 1..n in this order.
            datas = datas.OrderBy(o => o.SEQ_NO).ToList();

            datas.ForEach(f =>
            {
                // These counts cover every group, finished ones too, so they are taken before the
                // filter. A customer with both finished and unfinished groups counts in both
                // totals.
                f.CUSTOMER_COUNT = datas.Select(s => s.CUSTOMER_ID).Distinct().Count();
                f.PICKED_CUSTOMER_COUNT = datas.Where(s => s.PICKED_COMPLETE == "Y").Select(s => s.CUSTOMER_ID).Distinct().Count();
            });

            int Idx = 1;
            // PICKED_COMPLETE is "N" only while the group's summed DISTRIBUTE_QTY is non-zero.
            datas = datas.Where(s => s.PICKED_COMPLETE == "N").ToList();
            datas.ForEach(f =>
            {
                // Renumbering closes the gaps, so for example kept SEQ_NOs 4, 7 and 9 become 1, 2
                // and 3.
                f.SEQ_NO = Idx++;
            });


            // If the customer has no unfinished rows left, this check fails and the list passes on
            // unchanged. When both flags are set, the previous-customer move wins.
            if (!string.IsNullOrEmpty(customerid) && datas.Any(a => a.CUSTOMER_ID == customerid))
            {
                if (isPreCustomer)
                {
                   // Positions on the customer's lowest SEQ_NO, then takes every earlier row.
                   decimal nowCustomerSeq = datas.Where(w => w.CUSTOMER_ID == customerid).Min(m => m.SEQ_NO);
                    var idatas = datas.Where(w => w.SEQ_NO < nowCustomerSeq).ToList();

                    if (idatas.Any())
                    {
                        datas = idatas;
                    }
                    else
                    {
                        // When nothing comes before the customer, the full list is kept but
                        // reversed, highest SEQ_NO first.
                        datas = datas.OrderByDescending(o => o.SEQ_NO).ToList();
                    }

                }
                else if (isNextCustomer)
                {
                    // Takes rows after the customer's last SEQ_NO. If the customer is last, the
                    // whole list stays as it is.
                    decimal nowCustomerSeq = datas.Where(w => w.CUSTOMER_ID == customerid).Max(m => m.SEQ_NO);
                    var idatas = datas.Where(w => w.SEQ_NO > nowCustomerSeq).ToList();
                    if (idatas.Any())
                    {
                        datas = idatas;
                    }
                }
                else
                {
                    // With no move flag set, the result narrows to this customer's rows only.
                    datas = datas.Where(w => w.CUSTOMER_ID == customerid).ToList();
                }
            }
            
            // This step runs on whatever the customer step left, so the SKU has to be among those
            // rows.
            if (!string.IsNullOrEmpty(skuid) && datas.Any(a => a.SKU_ID == skuid))
            {
                if (isNextSku)
                {
                    // Rows after the SKU's highest SEQ_NO are kept. If none follow, the list stays
                    // as it is.
                    decimal nowSkuSeq = datas.Where(w => w.SKU_ID == skuid).Max(m => m.SEQ_NO);
                    var idatas = datas.Where(w => w.SEQ_NO > nowSkuSeq).ToList();
                    if (idatas.Any())
                    {
                        datas = idatas;
                    }
                }
                else
                {
                    datas = datas.Where(w => w.SKU_ID == skuid).ToList();
                }
            }
             

            // The list may be empty if every group has been fully distributed.
            return datas;
        }
    }
}
