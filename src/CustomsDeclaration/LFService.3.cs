/*
 * Finished value-added-service orders of the given owners are matched by serial to QR label
 * records in the QR warehouse group. Production details are written back to those labels, then
 * stock adjustments are built and applied per order group. QrProdUseUpdateAndDeductInventory
 * resolves the repositories and the login user once and hands the same instances to the VAS,
 * assembly and disassembly routines in turn. Their results are concatenated in that order.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebOpenApi;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.ApolloConfigService;
using SCM.Contract.Cloud.CommonMethodService;
using SCM.Contract.Configration.ICodeService;
using SCM.Contract.WMS7.WMSErrorHandleService;
using SCM.Service.Cloud.CommonMethodService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.InvTrans;
using SCM.WMS7.Service.Exceptions;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using CultrueResource = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        /// <summary>
        /// 生产使用二维码更新并扣减库存: the finished VAS, assembly and disassembly orders of the
        /// owners write their serials back and deduct the consumed stock, in that order; one result
        /// per item processed.
        /// </summary>
        public List<BatchDealResultDTO> QrProdUseUpdateAndDeductInventory(string whgid, string qrWhgid, List<string> ownerIds)
        {
            var crudInvSerial = _unity.Resolve<CrudRepository<inv_serial>>();
            var crudVinventory = _unity.Resolve<CrudRepository<vinventory>>();
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            // userId is null when there is no login user, and it is passed on unchanged.
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;

            var result = new List<BatchDealResultDTO>();
            // A routine that finds nothing to do still adds one entry with Type true, so an empty
            // run is not reported as a failure.
            result.AddRange(VasOrderInventoryAdj(whgid, qrWhgid, ownerIds, crudInvSerial, crudVinventory, invTransRecord, userId));
            result.AddRange(AssemblyOrderInventoryAdj(whgid, qrWhgid, ownerIds, crudInvSerial, crudVinventory, invTransRecord, userId));
            result.AddRange(DisAssemblyOrderInventoryAdj(whgid, qrWhgid, ownerIds, crudInvSerial, crudVinventory, invTransRecord, userId));
            return result;
        }

        #region 品质判定_更新电子卷标
        private List<BatchDealResultDTO> VasOrderInventoryAdj(string whgId, string qrWhgid, List<string> ownerIds, CrudRepository<inv_serial> crudInvSerial, CrudRepository<vinventory> crudVinventory, InvTransRecord invTransRecord, string userId)
        {
            var resultDto = new List<BatchDealResultDTO>();
            var vasOrderReoisitory = _unity.Resolve<CrudRepository<vas_order>>();
            var vasStatusrepository = _unity.Resolve<CrudRepository<vas_status>>();

            var ownerIdStrJoined = string.Empty;
            // Each id has backslashes doubled and single quotes doubled, is wrapped in quotes and
            // gets a trailing comma. For example, ["A","O'B"] becomes 'A','O''B', and the
            // Substring below drops the last comma before the list goes into valueAddedSql.
            ownerIds.ForEach(s => ownerIdStrJoined += $"'{s?.Replace("\\", "\\\\").Replace("'", "''")}',");

            //联表查询增值单
            string StrSql = string.Format(valueAddedSql,
                ownerIdStrJoined.Substring(0, ownerIdStrJoined.Length - 1));
            var addOrders = CommonMethod.GetDataObjectList<ValueAddedServiceOrderDTO>(_unitofWork.DataContext, StrSql);
            if (addOrders.Count.Equals(0))
            {
                resultDto.Add(new BatchDealResultDTO { Type = true, Message = CultrueResource.R("无符合条件的增值单序列号数据") });
                return resultDto;
            }

            //将货主 仓库 卷标查询SKU_TC_QR 数据
            var vasOwnerIds = addOrders.Select(s => s.OWNER_ID).Distinct().ToList();
            var locs = addOrders.Select(s => s.VAS_LOC).Distinct().ToList();
            var vasNos = addOrders.Select(s => s.VAS_ORDER_ID).Distinct().ToList();
            var serilNos = addOrders.Select(s => s.SERIAL_NO).Distinct().ToList();

            //得到电子卷标对应的 qr_number ,sku_id,外部批次
            var skuTcQrs = GetSkuTcQrList(qrWhgid, serilNos, false);

            if (skuTcQrs.Count.Equals(0))
            {
                resultDto.Add(new BatchDealResultDTO { Type = true, Message = CultrueResource.R("未查到序列号对应的电子卷标序列号数据") });
                return resultDto;
            }

            var skuIds = skuTcQrs.Select(s => s.SKU_ID).Distinct().ToList();
            var externalLots = skuTcQrs.Select(s => s.ROLL).Distinct().ToList();

            
            // Each field is checked against its own list, so a row can match values drawn from
            // different orders. The whole list is passed to InventoryAdjBuild for every group.
            var invs = crudVinventory.GetByQuery(q => vasOwnerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID)
                                && externalLots.Contains(q.EXTERNAL_LOT) && locs.Contains(q.LOC)
                                && q.AVAILABLE_QTY > 0, true)
                             .ToList();

            //更新序列号表即 增加TAG_24
            var updSkuTcQrddos =
                addOrders.GroupBy(g => g.SERIAL_NO)
                    .Select(s => s.Key)
                    .Select(k =>
                    {
                        var min = addOrders.Where(f => f.SERIAL_NO.Equals(k)).Min(m => m.CREATED_DATE);
                        var add = addOrders.Where(f => f.SERIAL_NO.Equals(k) && f.CREATED_DATE.Equals(min)).First();

                        var max = addOrders.Where(f => f.SERIAL_NO.Equals(k)).Max(m => m.CREATED_DATE);
                        var rew = addOrders.Where(f => f.SERIAL_NO.Equals(k) && f.CREATED_DATE.Equals(max)).First();


                        return new UpdateSkuTcQrDTO
                        {
                            QR_NUMBER = k,
                            OWNER_ID = add.OWNER_ID,
                            SKU_OWNER_ID = add.SKU_OWNER_ID,
                            PRODUCTION_NUMBER = add.VAS_ORDER_ID,
                            LINE = add.PRODUCTION_LINE,
                            WORK_TIME=add.VAS_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                            REWORK_TIME = rew.REWORK_TIME?.ToString("yyyy-MM-dd HH:mm:ss"),
                            SKU_ID=add.SKU_ID,
                            SKU_NAME=add.SKU_NAME
                        };
                    }).ToDictionary(k => k.QR_NUMBER);


            // The label update runs before any adjustment. If it fails, the error is logged and
            // rethrown, so the routine ends without adjusting stock or returning results.
            try
            {
                    UpdateSkuTcQrNew(qrWhgid, updSkuTcQrddos.Values.ToList());
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw ex;
            }
            
            //增值单按货主仓库流水生成调整单 
            foreach (var group in
                addOrders.GroupBy(g => new
                {
                    g.VAS_ORDER_ID,
                    g.OWNER_ID,
                    g.SKU_OWNER_ID,
                    g.VAS_LOC,
                    g.PRODUCTION_LINE
                    
                }))
            {
                var vasSerialNoList = group.ToList().Select(s => s.SERIAL_NO).Distinct().ToList();
                //增值单生成 库存调整 dto
                //按sku_id 分组 

                var skuTcGroups =
                    skuTcQrs
                    .Where(c => vasSerialNoList.Contains(c.QR_CODE))
                    .GroupBy( g => new
                    {
                        g.OWNER_ID,
                        g.SKU_ID,
                        g.ROLL
                    }).ToList();
                var invAdjDtls = new List<inv_adj_detail>();
                var tags = string.Empty;
                foreach (var item in skuTcGroups)
                {
                    var key = item.Key;
                    var skus = item.ToList();
                    // WORK_TIME comes from the labels as read before UpdateSkuTcQrNew ran. A roll
                    // group is adjusted if at least one of its labels has an empty WORK_TIME, and
                    // the quantity counts every label in the group. For example, three labels with
                    // one empty WORK_TIME give a quantity of 3.
                    if (skus.Where(w => string.IsNullOrEmpty(w.WORK_TIME)).ToList().Count>0)
                    {
                        var totalQty = (decimal)skus.Count;
                        var (inv, tag) = InventoryAdjBuild(whgId, group.Key.OWNER_ID, group.Key.SKU_OWNER_ID, key.SKU_ID, key.ROLL, group.Key.VAS_LOC, totalQty, invs, userId);
                        invAdjDtls.AddRange(inv);
                        // The tags from each roll group are joined with ';'.
                        if (!string.IsNullOrEmpty(tags))
                        {
                            tags += ";";
                        }
                        tags += tag;
                    }
                } 

                // VasInventoryAdj is called even when no roll group qualified and invAdjDtls is
                // empty. A failure is recorded as a Type false result carrying the exception text,
                // and the loop goes on to the next group.
                try
                {
                    VasInventoryAdj(invAdjDtls, invTransRecord, vasOrderReoisitory, group.Key.VAS_ORDER_ID,tags);
                    resultDto.Add(new BatchDealResultDTO { Id = group.Key.VAS_ORDER_ID, Type = true, Message = CultrueResource.R($"增值单号:{group.Key.VAS_ORDER_ID}处理成功") });
                }
                catch (Exception e)
                {
                    resultDto.Add(new BatchDealResultDTO { Id = group.Key.VAS_ORDER_ID, Type = false, Message = CultrueResource.R($"增值单号:{group.Key.VAS_ORDER_ID}库存调整失败:{e}") });
                }
            }
            return resultDto;
        }
        #endregion
    }
}
