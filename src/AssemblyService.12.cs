/*
 * Handles three assembly-order tasks: cancelling orders, completing a picked order that uses
 * several lots, and bulk-importing orders. Cancel and batch save handle each input on its own and
 * return one SyncResult per item, with IS_OK "Y" or "N", instead of throwing. The multi-lot
 * methods call Init(assemblyId), then CheckExist and CheckOrderStatus, before they read
 * _assemblyOrder, Details, PickDetails, BomDetails or InheritedLotList, so Init must come first.
 * SaveAssemblyMultiLot builds new assembly detail lines from the submitted lots and then runs
 * ExeAssemblyOrder on exactly those lines, all inside one database transaction.
 */
using Autofac;
using MySqlConnector;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.DistributedLock.Extension;
using Quantum.Applications.Extension;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7;
using SCM.WMS7.Dao.EF;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.KeyConst;
using SCM.WMS7.DTO.MongoDB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WCS;
using SCM.WMS7.Service.Common.DataStroage;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Web;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using SCM.Contract.WMS7.ViewModels;
using Dapper;
using Quantum.Applications.EntityFrameworkCore.Extensions;
using SCM.WMS7.DTO.KeyEnum;
using SCM.Contract.Config.ViewModels;
using SCM.WMS7.DTO.Common;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;


namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    /// <summary>
    /// 组装单
    /// </summary>
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// 取消组装单
        /// </summary>
        public List<SyncResult> AssemblyOrderCancel(List<string> ids, AssemblyOrderEditDTO udfDto = null)
        {
            // Every requested order is fetched in a single query and then matched to its id in
            // memory, so an id with no row gets a "does not exist" failure entry.
            var result = new List<SyncResult>();
            var assemblyOrders = _repo.GetByQuery<assembly_order>(n => ids.Contains(n.ASSEMBLY_ID), true);
            foreach (var id in ids)
            {
                // Each entry starts as a failure and turns to "Y" only after both commits succeed.
                var r = new SyncResult() { DATA_ID = id, IS_OK = "N" };

                var order = assemblyOrders.FirstOrDefault(d=> d.ASSEMBLY_ID==id);
                if (order == null)
                {
                    r.ERROR_MSG = C.R("VAS_000097");//单据不存在
                    result.Add(r);
                    continue;
                }
                // Only orders still in New status can be cancelled; any other status is reported
                // and the order is left unchanged.
                if (order.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
                {
                    r.ERROR_MSG = C.R("VAS_000098");//只有新建状态的单据才可以被取消
                    result.Add(r);
                    continue;
                }

                // The order's status row with STATUS 160 must exist, because cancellation stamps
                // it with the current user and execution times; without it the order is reported
                // as failed and stays unchanged.
                var status = _repo.Get<assembly_status>(s => s.ORDER_ID == id && s.STATUS == 160, false);
                if (status == null)
                {
                    r.ERROR_MSG = C.R("VAS_000099");//找不到单据的状态信息
                    result.Add(r);
                    continue;
                }

                // Each order gets its own transaction, so a failure on one id does not undo
                // cancellations already committed for earlier ids.
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        order.ASSEMBLY_STATUS = AssemblyOrderStatus.Canceled;

                        if (udfDto != null)
                        {
                            // The same optional udfDto is copied onto every order in the batch.
                            AutoMapper.Extend(order, udfDto);
                        }

                        AutoFillModelData(order);
                        _repo.Update(order);
                        status.EXECUTE_BY = _user.UserID;
                        status.EXECUTE_B_DATE = DateTime.Now;
                        status.EXECUTE_E_DATE = DateTime.Now;
                        status.UPDATED_DATE = DateTime.Now;
                        status.UPDATED_BY = _user.UserID;

                        _repo.Update(status);

                        // The unit of work is flushed inside the open transaction first, and
                        // trans.Commit then makes both updates durable together.
                        this._unitofWork.Commit();
                        trans.Commit();
                        r.IS_OK = "Y";
                    }
                    catch (Exception ex)
                    {
                        // Reset drops this order's pending tracked changes so they are not flushed
                        // by the next iteration's Commit; disposing the uncommitted transaction
                        // rolls it back.
                        r.ERROR_MSG = C.R("VAS_000100：") + ex.Message;
                        this._unitofWork.Reset();
                        trans.Dispose();
                    }
                }
                result.Add(r);

            }
            return result;
        }

        /// <summary>
        /// 检查同步开票标志
        /// </summary>
        /// <param name="order"></param>
        private void CheckSyncBillingOrder(assembly_order order)
        {
            // The flag must be exactly "Y"; null or any other value throws a BusinessException
            // whose message is formatted with the order id.
            if ("Y" != order.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("VAS_000102"), order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 获取组装批次的数量
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        public int GetInheritedLotCount(string assemblyId)
        {
            // Returns how many entries are in InheritedLotList once the order is loaded and
            // confirmed to exist.
            Init(assemblyId);
            CheckExist();
            return InheritedLotList.Count;
        }

        /// <summary>
        /// 获取多批次组装单信息
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        public MultiLotAssemblyDTO GetMultiLotAssembly(string assemblyId)
        {
            Init(assemblyId);
            CheckExist();
            // Multi-lot data is only offered for orders in Picked status; otherwise
            // CheckOrderStatus stops the call.
            CheckOrderStatus(AssemblyOrderStatus.Picked);
            var dto = new MultiLotAssemblyDTO();
            WmsAutoMapper.Mapper.Map(_assemblyOrder, dto);
            dto.SKU_ID_MAIN = _assemblyOrder.SKU_ID;
            dto.SKU_NAME_MAIN = _assemblyOrder.SKU_NAME;
            dto.MultiLotPickDetailList = new List<AssemblyMultiLotDetailDTO>();

            //查询未继承组装批次
            if (!IsStandardAssembly && InheritedLotList.Count <= 0)
            {
                // For a non-standard assembly with no inherited lots, a single row is returned
                // that carries the whole ASSEMBLY_QTY, BOM_USED_QTY 0 and the first pick detail's
                // LOT with SKU_PROPERTY "OK"; PickDetails.First() throws if there are no pick
                // details.
                var pickDetailDto = new AssemblyMultiLotDetailDTO()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    BOM_USED_QTY = 0,
                    ASSEMBLY_QTY = _assemblyOrder.ASSEMBLY_QTY
                };
                var lot = new lot_attribute() { SKU_PROPERTY = "OK", LOT = PickDetails.First().LOT };
                WmsAutoMapper.Mapper.Map(lot, pickDetailDto);
                pickDetailDto.OWNER_ID = _assemblyOrder.OWNER_ID;
                pickDetailDto.SKU_ID = _assemblyOrder.SKU_ID;
                CommonMethod.ConvertDtoLotOptions(pickDetailDto.OWNER_ID, pickDetailDto.SKU_ID, pickDetailDto, _unity, true, null);
                dto.MultiLotPickDetailList.Add(pickDetailDto);
                return dto;
            }

            //获取获取当前组装母子物料编码
            var ownerId = InheritedLotList.First().OWNER_ID;
            // The owner and SKU of the first inherited lot decide which BOM component is split by
            // lot; the BomDetails.First lookup just above throws if no BOM line matches them.
            var skuId = InheritedLotList.First().SKU_ID;
            //多批次BOM物料数量
            var currentMultiLotBomDetail = BomDetails.First(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            // The matching BOM line's fields are mapped onto the header DTO after the order's
            // fields, so fields with the same name take the BOM values.
            WmsAutoMapper.Mapper.Map(currentMultiLotBomDetail, dto);

            //按批次分组
            var pickDetailGroup = PickDetails.Where(p => p.OWNER_ID == currentMultiLotBomDetail.OWNER_ID && p.SKU_ID == currentMultiLotBomDetail.SKU_ID).ToList().GroupBy(p => p.LOT).ToDictionary(p => p.Key, v => v.ToList());

            //构造list数据
            foreach (var pickGrp in pickDetailGroup)
            {
                // Pick details of that component are grouped by LOT, and each group becomes one
                // row whose BOM_USED_QTY is the group's total PICKED_QTY.
                var pickDetailDto = new AssemblyMultiLotDetailDTO()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    BOM_USED_QTY = pickGrp.Value.Sum(p => p.PICKED_QTY)
                };
                // Assembly quantity is the picked amount divided by the per-unit BOM quantity,
                // rounded up; for example 25 picked with BOM_QTY 10 gives 2.5, which becomes 3.
                pickDetailDto.ASSEMBLY_QTY = Math.Ceiling((pickDetailDto.BOM_USED_QTY / currentMultiLotBomDetail.BOM_QTY).Value);
                var lot = InheritedLotList.FirstOrDefault(p => p.LOT == pickGrp.Key);
                // Lot attributes are copied only when the group's LOT appears in InheritedLotList;
                // otherwise the row keeps only the GUID and quantities set above.
                if (lot != null)
                {
                    WmsAutoMapper.Mapper.Map(lot, pickDetailDto);
                }
                CommonMethod.ConvertDtoLotOptions(pickDetailDto.OWNER_ID, pickDetailDto.SKU_ID, pickDetailDto, _unity, true, null);
                dto.MultiLotPickDetailList.Add(pickDetailDto);
            }
            return dto;
        }


        /// <summary>
        /// 保存多批次组装详情
        /// </summary>
        /// <param name="multiLotDetail"></param>
        /// <returns></returns>
        public List<SyncResult> SaveAssemblyMultiLot(List<AssemblyMultiLotDetailDTO> multiLotDetail)
        {
            var result = new List<SyncResult>();
            // Null or empty input returns a single failure entry with no DATA_ID.
            if (multiLotDetail == null || !multiLotDetail.Any())
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("VAS_000103") });//未找到可新建组装的批次数据
                return result;
            }
            try
            {
                // The order id is taken from the first item only, and every submitted row is
                // treated as belonging to that order.
                var assemblyId = multiLotDetail.First().ASSEMBLY_ID;
                //判断是否继承批次
                Init(assemblyId);
                CheckExist();
                CheckOrderStatus(AssemblyOrderStatus.Picked);
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // The new detail lines are flushed by the following Commit before
                        // ExeAssemblyOrder runs, and execution is limited to their LINE_IDs; the
                        // second Commit persists the execution, and only then is the transaction
                        // committed.
                        var createAssemblyDetailList = CreatedAssemblyDetailMultiLot(multiLotDetail);
                        _unitofWork.Commit();
                        // ExeAssemblyOrder runs with _isPickAllShipped set to true, so a multi-lot
                        // completion counts as all picks shipped.
                        _isPickAllShipped = true;//多批次组装完成默认单拣完成
                        ExeAssemblyOrder(assemblyId, createAssemblyDetailList.Select(p => p.LINE_ID).ToList());
                        _unitofWork.Commit();
                        tran.Commit();
                        //组装完成消息
                        SendAssemblyMessage();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = assemblyId, ERROR_MSG = "组装成功" });
                    }
                    catch (Exception ex)
                    {
                        // The transaction is rolled back and the exception rethrown; the outer
                        // catch turns it into a single failure entry carrying the exception
                        // message.
                        tran.Rollback();
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return result;
        }

        /// <summary>
        /// 根据QTY生成组装明细
        /// </summary>
        /// <returns></returns>
        private List<assembly_detail> CreatedAssemblyDetailMultiLot(List<AssemblyMultiLotDetailDTO> multiLotDetail)
        {
            var insert = new List<assembly_detail>();
            // New LINE_IDs continue from the highest existing one; with existing lines up to 3,
            // the next created lines are 4, 5 and so on.
            int index = Details.Count <= 0 ? 0 : (int)Details.Max(p => p.LINE_ID);
            foreach (var detail in multiLotDetail)
            {
                // Rows with ASSEMBLY_QTY of zero or below are skipped and do not use up a line
                // number.
                if (!(detail.ASSEMBLY_QTY <= 0))
                {
                    CommonMethod.ConvertDtoLotOptions(detail.OWNER_ID, detail.SKU_ID, detail, _unity, false, null);
                    var lots = new lot_attribute();
                    // LOT and KEY_LOT are cleared on the input row before mapping, so the
                    // lot_attribute passed to CreatedAssemblyDetail carries no lot number from the
                    // request.
                    detail.LOT = detail.KEY_LOT = null;
                    //动态属性               
                    WmsAutoMapper.Mapper.Map(detail, lots);
                    index++;
                    var entity = CreatedAssemblyDetail(_assemblyOrder, detail.ASSEMBLY_QTY, lots, index);
                    insert.Add(entity);
                }
            }
            return insert;
        }

        /// <summary>
        /// 批量保存组装单
        /// </summary>
        /// <param name="assemblyDtoList"></param>
        /// <returns></returns>
        public List<SyncResult> BatchSaveAssemblyOrder(List<AssemblyOrderEditDTO> assemblyDtoList)
        {
            var results = new List<SyncResult>();


            // Owner, SKU, order, BOM and production-line data are loaded once for the whole batch,
            // filtered by the distinct keys in the input; locations are read in full, untracked.
            var ownerIds = assemblyDtoList.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = assemblyDtoList.Select(p => p.SKU_ID).Distinct().ToList();
            var externalOrderIds = assemblyDtoList.Select(p => p.EXTERNAL_ASSEMBLY_ID).Distinct().ToList();
            var productionLineIds = assemblyDtoList.Select(p => p.PRODUCTION_LINE).Distinct().ToList();

            var skus = _repo.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID), true).ToList();//货品信息
            var owners = _repo.GetByQuery<owner>(p => ownerIds.Contains(p.OWNER_ID), true).ToList(); //货主信息
            var locations = _unitofWork.DataContext.locations.AsNoTracking().ToList(); //储位信息
            var assemblys = _repo.GetByQuery<assembly_order>(p => externalOrderIds.Contains(p.EXTERNAL_ASSEMBLY_ID), true).ToList(); //组装信息
            var bomDetail = _repo.GetByQuery<bom_detail>(p => skuIds.Contains(p.SKU_ID), true).ToList(); //BOM明细信息
            var productionLines = _repo.GetByQuery<production_line>(p => productionLineIds.Contains(p.PRODUCTION_LINE_ID), true).ToList(); //产线信息

            foreach (var dto in assemblyDtoList)
            {
                try
                {
                    // Each item is converted and then validated against the preloaded data;
                    // CheckImportDto throws on invalid input, and that item's catch records the
                    // failure.
                    var assemblyOrderDto = dto.ToConvertValue<AssemblyOrderEditDTO>(false);
                    CheckImportDto(assemblyOrderDto, skus, owners, locations, assemblys, bomDetail, productionLines);
                    var sku = skus.FirstOrDefault(p => p.OWNER_ID == assemblyOrderDto.OWNER_ID && p.SKU_ID == assemblyOrderDto.SKU_ID);
                    //处理货品名称          
                    if (string.IsNullOrEmpty(assemblyOrderDto.SKU_NAME))
                    {
                        assemblyOrderDto.SKU_NAME = sku.SKU_NAME;
                    }
                    var productionLine = productionLines.FirstOrDefault(p => p.PRODUCTION_LINE_ID == assemblyOrderDto.PRODUCTION_LINE);
                    //处理库位
                    if (string.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_LOC) || string.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC))
                    {
                        // An empty assembly location defaults to the production line's
                        // PRODUCTION_LOC, and an empty putaway location defaults to its
                        // COMPLETE_LOC; values that were supplied are kept.
                        assemblyOrderDto.ASSEMBLY_LOC = string.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_LOC) ? productionLine.PRODUCTION_LOC : assemblyOrderDto.ASSEMBLY_LOC;
                        assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC = string.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC) ? productionLine.COMPLETE_LOC : assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC;
                    }


                    var assemblyEntity = assemblys.FirstOrDefault(p => p.EXTERNAL_ASSEMBLY_ID == assemblyOrderDto.EXTERNAL_ASSEMBLY_ID);
                    // When an order with the same non-empty external id already exists, its
                    // ASSEMBLY_ID is placed on the DTO before AddAssemblyOrder is called.
                    if (!string.IsNullOrEmpty(assemblyOrderDto.EXTERNAL_ASSEMBLY_ID) && assemblyEntity != null)
                    {
                        assemblyOrderDto.ASSEMBLY_ID = assemblyEntity.ASSEMBLY_ID;
                    }

                    AddAssemblyOrder(assemblyOrderDto, new AssemblyOrderParameter());
                    results.Add(new SyncResult() { DATA = dto, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // A failed item records the original dto and the exception message, and
                    // processing moves on to the next item.
                    results.Add(new SyncResult() { DATA = dto, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }
    }
}
