/*
 * Imports serial numbers for an inbound receipt, and inventory-initialisation serial numbers, into
 * the warehouse database. SaveImportReceiptSerialDetail checks that the receipt is still New and
 * rejects duplicate serials. If the receipt already has detail lines, each owner/SKU's serial
 * count must match its expected quantity; if not, it builds one detail line per owner/SKU, commits
 * them and refreshes the receipt. It then passes the same, now stamped, objects to
 * SaveReceiptSerialDetail. That method replaces the receipt's serial rows and collects per-row
 * errors instead of failing the whole batch. SaveImportInvSerial resolves the warehouse, stamps
 * each row, checks for duplicates and hands the list to SaveInvSerial.
 */
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.DictionaryTable;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.FormViewModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.CommonComponent.CalculatePack.PackHandle;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Exports;
using SCM.WMS7.Service.Common.Files;
using SCM.WMS7.Service.Common.Impl.CommonMethodEx;
using SCM.WMS7.Service.DirectLoadOperation;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Dictionary;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core.Dynamic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LinqEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using Panda.DynamicWebApi.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.CacheManagerHelper;
using Quantum.FrameWorkCore.Entity;
using SCM.Contract.Log.IService;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 导入预到货通知明细
        /// </summary>
        /// <param name="id">预到货通知单号</param>
        /// <param name="objectList">预到货通知单明细</param>
        /// <returns>错误列表</returns>
        public List<object> SaveImportReceiptSerialDetail(string id, List<object> objectList)
        {
            //1.校验
            //1.1判断ID是否存在
            if (string.IsNullOrWhiteSpace(id))
            {
                // A blank receipt id stops the import before any container or repository is
                // resolved.
                throw new BusinessException($"{C.R("RECEIPT_ID")} {C.R("VAS_000357")}");
            }

            //声明容器
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer();
            // This unit of work is committed only in the branch that creates detail lines; the
            // serial rows are committed separately inside SaveReceiptSerialDetail.
            var uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var inboundCommonMethod = wmsWorkContext.Resolve<InboundCommonMethod>();
            var receiptCrud = wmsWorkContext.Resolve<CrudRepository<receipt>>();
            // The receipt header found here supplies the warehouse, owner and supplier defaults
            // used below.
            var receipt = receiptCrud.GetByID(id);
            if (receipt == null)
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_000054"), id));
            }

            //2.通知单状态只有为“新建”状态才允许继续操作
            if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                // Only a receipt in New status can take imported serials; any other status rejects
                // the whole import.
                throw new BusinessException(id + C.R("InboundInfoService_000048"));
            }

            //判空
            if (!objectList.Any())
            {
                // An empty import list is rejected here, so later grouping always has at least one
                // row.
                throw new BusinessException(C.R("InboundInfoService_000055"));
            }

            //定义变量接收数据交换结果
            List<ReceiptSerialDetailEditDTO> receiptSerialDetailEditDTOList = new List<ReceiptSerialDetailEditDTO>();

            //为序列号封装数据
            objectList.ForEach(r =>
            {
                // i is redeclared as 1 for each row, so a row without PACK_QTY always gets 1.
                var i = 1;

                // The cast works on the same object that objectList holds, so the fields set here
                // are what SaveReceiptSerialDetail later receives.
                var entity = r as ReceiptSerialDetailEditDTO;
                entity.RECEIPT_ID = id;
                entity.WH_ID = receipt.WH_ID;
                // Every imported row gets a fresh SERIAL_GUID here, and SaveReceiptSerialDetail
                // keeps it because it assigns a GUID only when none is set.
                entity.SERIAL_GUID = Guid.NewGuid().ToString();
                // Imported serials start with the fixed status "10" and are marked as not yet
                // synchronised.
                entity.SERIAL_STATUS = "10";
                entity.IS_EDI_SYNC_FLG = "N";

                //表头中数据没有选择货主数据
                entity.OWNER_ID = string.IsNullOrWhiteSpace(entity.OWNER_ID) ? receipt.OWNER_ID : entity.OWNER_ID;

                //包装数量默认为1
                entity.PACK_QTY = entity.PACK_QTY.HasValue ? entity.PACK_QTY : Convert.ToDecimal(i);



                receiptSerialDetailEditDTOList.Add(entity);
            });

            //序列号重复校验
            receiptSerialDetailEditDTOList.GroupBy(r => r.SERIAL_NO).ToList().ForEach(r =>
            {
                // Duplicates are checked across the whole import, whatever the owner or SKU; the
                // first repeated serial number aborts everything. Rows with no serial number all
                // share one group, so two such rows also count as a duplicate.
                if (r.Count() > 1)
                {
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000056"), r.Key));
                }
            });

            //数量一致校验
            //1.获取入库单明细
            var _receiptDetailCrud = wmsWorkContext.Resolve<CrudRepository<receipt_detail>>();
            // Whether the receipt already has detail lines decides the branch: check the serials
            // against them, or create them from the serials.
            var receipt_detailList = _receiptDetailCrud.GetByQuery(r => r.RECEIPT_ID == id);

            // Two passes follow: first each detail owner/SKU against its serials, then each serial
            // owner/SKU against the details, so serials for an SKU not on the receipt are also
            // caught.
            if (receipt_detailList.Any())
            {
                //不存在序列号校验数量
                receipt_detailList.GroupBy(r => new { r.OWNER_ID, r.SKU_ID }).ToList().ForEach(r =>
                {

                    //序列号货品数量
                    var serialExclCount = receiptSerialDetailEditDTOList.Count(t => t.OWNER_ID == r.Key.OWNER_ID && t.SKU_ID == r.Key.SKU_ID);

                    //预到货货品数量
                    var skuCount = r.Sum(t => t.EXPECTED_QTY);

                    // A detail owner/SKU with no imported serials is skipped, so not every line
                    // needs serials. Example: lines for SKU X expecting 3 and SKU Y expecting 5,
                    // with 3 serials for X only, pass this check.
                    if (!(serialExclCount <= 0))
                    {

                        // The serial count must equal the summed EXPECTED_QTY over all lines of
                        // that owner/SKU. Example: two lines of 2 and 3 need exactly 5 serials.
                        if (serialExclCount != skuCount)
                        {
                            throw new BusinessException(string.Format(C.R("InboundInfoService_000057"), r.Key.OWNER_ID, r.Key.SKU_ID, serialExclCount, id, r.Key.OWNER_ID, r.Key.SKU_ID, skuCount));
                        }
                    }
                });



                //存在序列号校验数量
                receiptSerialDetailEditDTOList.GroupBy(r => new { r.OWNER_ID, r.SKU_ID }).ToList().ForEach(r =>
                {

                    //序列号货品是否存在
                    //在预到货通知单中存在的数据
                    var receipt_detailEntity = receipt_detailList.Where(t => t.OWNER_ID == r.Key.OWNER_ID && t.SKU_ID == r.Key.SKU_ID).ToList();

                    // Serials for an owner/SKU with no line on the receipt fall to the else branch
                    // and abort the import.
                    if (receipt_detailEntity.Any())
                    {
                        //预到货通知单中存在的数据数量
                        var skuCount = receipt_detailEntity.Sum(t => t.EXPECTED_QTY);

                        //最终下发的数据数量
                        if (skuCount != r.Count())
                        {
                            // The same count rule is applied from the serial side. Example: 4
                            // serials against an expected total of 5 throws.
                            throw new BusinessException(string.Format(C.R("InboundInfoService_000058"), r.Key.OWNER_ID, r.Key.SKU_ID, r.Count(), id, r.Key.OWNER_ID, r.Key.SKU_ID, skuCount));
                        }

                        //获取Excel下发的数据的行号的集合
                        var lineIds = receipt_detailEntity.Select(p => p.LINE_ID).Distinct().ToList();
                        //校验Excel下发的数据行号在预到货通知单中的行号
                        var receiptSerialCount = r.Where(p => p.RECEIPT_LINE_ID.HasValue && !lineIds.Contains(p.RECEIPT_LINE_ID.GetValueOrDefault())).Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                        // Every unmatched line id is gathered, joined with commas and reported in
                        // one message.
                        if (receiptSerialCount != null && receiptSerialCount.Any())
                        {
                            throw new BusinessException(C.R("货主:" + r.Key.OWNER_ID + "货品:" + r.Key.SKU_ID + "行号:" + string.Join(",", receiptSerialCount) + "在入库单中不存在,请检查!"));
                        }
                    }
                    else
                    {
                        // The owner/SKU combination has serials but no receipt detail line.
                        throw new BusinessException(string.Format(C.R("InboundInfoService_000059"), r.Key.OWNER_ID, r.Key.SKU_ID, id));
                    }
                });

            }
            else
            {
                //4.通知单不存在入库单明细
                var skuGroups = receiptSerialDetailEditDTOList.GroupBy(r => new { r.OWNER_ID, r.SKU_ID }).ToList();

                //行号计数器
                var lineId = 1;

                skuGroups.ForEach(r =>
                {
                    //包装件数取值为序列号对应个数
                    var packQty = 1;

                    // The SKU must exist for that owner and be active; either failure aborts
                    // before any detail is inserted for that group.
                    var sku = wmsWorkContext.Resolve<CrudRepository<sku>>().GetByID(r.Key.OWNER_ID, r.Key.SKU_ID);
                    if (sku != null)
                    {
                        if (sku.IS_ACTIVE == "N")
                        {
                            throw new BusinessException(r.Key.SKU_ID + C.R("VAS_000261"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(r.Key.SKU_ID + "," + C.R("VAS_000260"));
                    }

                    //新增入库单明细
                    receipt_detail item = new receipt_detail
                    {
                        //入库单Id
                        RECEIPT_ID = id,
                        //行号
                        LINE_ID = lineId,
                        //仓库Id
                        WH_ID = receipt.WH_ID,
                        //货主Id
                        OWNER_ID = r.Key.OWNER_ID,
                        //SKUID
                        SKU_ID = r.Key.SKU_ID,
                        //SKU名称
                        SKU_NAME = sku.SKU_NAME,
                        //SKU供应商Id
                        SKU_OWNER_ID = receipt.SKU_OWNER_ID,
                        //包装单位
                        PACK_ID = "STD",
                        //消费单位
                        UOM_ID = "EA",
                        //最小包装单位
                        EA_UOM_ID = "EA",
                        //包装件数
                        PACK_QTY = packQty,
                        //预期数量
                        EXPECTED_QTY = r.Count()
                    };

                    //填充基础数据
                    AutoFillModelData(item);
                    // The detail is only staged here; the commit below writes all of them
                    // together.
                    _receiptDetailCrud.Insert(item);
                    // The line counter moves on only after a successful insert, so line numbers
                    // have no gaps.
                    lineId++;
                });
                // The new detail lines are committed before the receipt operation, SKU count and
                // process updates run, so they stay saved even if one of those later calls throws.
                uow.Commit();
                //库存动作操作
                inboundCommonMethod.ReceiptOperationNew(id, string.Empty, "InboundInfoService_000052", string.Empty, "InboundInfoService_000053", wmsWorkContext);
                //校验
                UpdateReceiptSkuCount(id, wmsWorkContext);
                // Refreshes the receipt's process state now that it has detail lines; this runs
                // only in the branch that created them.
                inboundCommonMethod.UpdateReceiptProcess(id, wmsWorkContext);
            }
            // Errors up to this point abort the whole import, while problems found inside
            // SaveReceiptSerialDetail are returned per row in its error list.
            return SaveReceiptSerialDetail(objectList);
        }
        /// <summary>
        /// 保存入库SN
        /// </summary>
        /// <param name="objectList">入库SN List</param>
        /// <returns>错误列表</returns>
        public List<object> SaveReceiptSerialDetail(List<object> objectList)
        {
            // Resolves its own work context and repositories, so the method can also be called
            // directly without the import step.
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer();
            var _unitOfWork = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var _crudBase = wmsWorkContext.Resolve<CrudRepositoryBase>();
            var receiptCrud = wmsWorkContext.Resolve<CrudRepository<receipt>>();
            var receiptSerialDetailCrud = wmsWorkContext.Resolve<CrudRepository<receipt_serial_detail>>();
            var skuCrud = wmsWorkContext.Resolve<CrudRepository<sku>>();
            var skuRuleCrud = wmsWorkContext.Resolve<CrudRepository<sku_rule>>();
            // Caches SKUs by owner id joined to SKU id, and locations by code, for this call only,
            // so repeated rows don't repeat lookups.
            Dictionary<string, sku> skuDic = new Dictionary<string, sku>();
            Dictionary<string, location> locationDic = new Dictionary<string, location>();
            List<object> errorList = new List<object>();
            // The receipt id of the first row drives both the deletion of old serials and the
            // header lookup for every row.
            var receiptid = ((ReceiptSerialDetailEditDTO)objectList[0]).RECEIPT_ID;
            //清空入库单之前所有明细
            if (receiptSerialDetailCrud.GetByQuery(q => q.RECEIPT_ID == receiptid).FirstOrDefault() != null)
            {
                // The existing serial rows of the receipt are removed, so a save replaces the
                // receipt's serials rather than adding to them; the delete takes effect with the
                // single commit at the end.
                receiptSerialDetailCrud.Delete(r => r.RECEIPT_ID == receiptid);
            }
            // The header supplies the owner and supplier for rows that leave them blank.
            var receipt = receiptCrud.GetByID(receiptid);
            for (int i = 0; i < objectList.Count; i++)
            {
                // When _isConvertValue is set, each row goes through ToConvertValue before use;
                // otherwise the object from the list is used as it is.
                ReceiptSerialDetailEditDTO receiptSerialDetail = this._isConvertValue == true ? (objectList[i] as ReceiptSerialDetailEditDTO).ToConvertValue<ReceiptSerialDetailEditDTO>() : objectList[i] as ReceiptSerialDetailEditDTO;
                // Any exception inside this block only skips the current row; the loop goes on
                // with the next one.
                try
                {
                    //如果表头中没有数据
                    if (string.IsNullOrEmpty(receiptSerialDetail.OWNER_ID))
                    {
                        receiptSerialDetail.OWNER_ID = receipt.OWNER_ID;
                    }
                    else
                    {
                        //3.1若货主Id不等于预约单的Id
                        if (receiptSerialDetail.OWNER_ID != receipt.OWNER_ID)
                        {
                            // A row may not name an owner other than the receipt's own.
                            throw new BusinessException(C.R("BaseInfoService_000010") + receiptSerialDetail.OWNER_ID + "," + C.R("InboundInfoService_000021"));
                        }
                    }
                    //如果表头中没有供应商数据
                    if (string.IsNullOrEmpty(receiptSerialDetail.VENDOR_ID))
                    {
                        receiptSerialDetail.VENDOR_ID = receipt.VENDOR_ID;
                    }
                    //4.校验SKU
                    sku sku = null;
                    //4.1SKU不存在预约单缓存中
                    if (!skuDic.ContainsKey(receiptSerialDetail.OWNER_ID + receiptSerialDetail.SKU_ID))
                    {
                        // The SKU and its rule are loaded once per owner/SKU and then cached; a
                        // missing or inactive SKU fails only this row and is not cached, so later
                        // rows look it up again.
                        sku = skuCrud.GetByID(receiptSerialDetail.OWNER_ID, receiptSerialDetail.SKU_ID);
                        if (sku != null)
                        {
                            if (sku.IS_ACTIVE == "N")
                            {
                                throw new BusinessException(receiptSerialDetail.SKU_ID + C.R("VAS_000261"));
                            }
                            // The SKU rule is attached to the cached SKU, so later rows of the
                            // same SKU reuse it too.
                            sku.sku_rule = skuRuleCrud.GetByID(receiptSerialDetail.OWNER_ID, receiptSerialDetail.SKU_ID);
                            skuDic.Add(receiptSerialDetail.OWNER_ID + receiptSerialDetail.SKU_ID, sku);
                        }
                        else
                        {
                            throw new BusinessException(receiptSerialDetail.SKU_ID + "," + C.R("VAS_000260"));
                        }
                    }
                    //4.2若SKU存在预约单缓存中
                    else
                    {
                        // Cache hit: the SKU was already found and found active for an earlier
                        // row.
                        sku = skuDic[receiptSerialDetail.OWNER_ID + receiptSerialDetail.SKU_ID];
                    }
                    //校验SKU名称
                    receiptSerialDetail.SKU_NAME = string.IsNullOrWhiteSpace(receiptSerialDetail.SKU_NAME) ? sku.SKU_NAME : receiptSerialDetail.SKU_NAME;
                    //5.校验库位Id
                    if (!string.IsNullOrWhiteSpace(receiptSerialDetail.LOC))
                    {
                        //5.1如果该库位不存在库位缓存中
                        if (!locationDic.ContainsKey(receiptSerialDetail.LOC))
                        {
                            //5.2添加该库位到缓存中
                            locationDic.Add(receiptSerialDetail.LOC, _crudBase.GetByID<location>(receiptSerialDetail.LOC));
                        }
                        //判定数据库中是否存在
                        if (locationDic[receiptSerialDetail.LOC] == null)
                        {
                            // A missing location is cached as null, so later rows with the same
                            // code fail without another lookup.
                            throw new BusinessException(receiptSerialDetail.LOC + "," + C.R("InboundInfoService_000060"));
                        }
                    }

                    receipt_serial_detail receiptSerialDetailModel = new receipt_serial_detail();
                    // Maps the edit DTO onto a new entity before the key and audit fields are
                    // filled.
                    WmsAutoMapper.Mapper.Map(receiptSerialDetail, receiptSerialDetailModel);
                    // A row's key is its SERIAL_GUID: the import gives each row one, a row saved here directly gets its own.
                    receiptSerialDetailModel.SERIAL_GUID ??= Guid.NewGuid().ToString();
                    //17.填充
                    AutoFillModelData(receiptSerialDetailModel);
                    // Inserts are staged; nothing from this loop is saved until the commit after
                    // it.
                    receiptSerialDetailCrud.Insert(receiptSerialDetailModel);
                }
                catch (Exception ex)
                {
                    // Each error entry is a two-item list holding the rejected row and its
                    // exception message.
                    errorList.Add(new List<object>() { receiptSerialDetail, ex.Message });
                }
            }
            // One commit writes the deletion of old serials together with every row that passed.
            _unitOfWork.Commit();
            return errorList;
        }
        /// <summary>
        /// 导入库存初始化序列号
        /// </summary>
        /// <param name="objectList">库存初始化序列号List</param>
        /// <returns>错误列表</returns>
        public List<object> SaveImportInvSerial(List<object> objectList)
        {
            // The login user is needed only when the session points at the global warehouse.
            var wmsUserInfo = UserContext.GetLoginUser();

            CacheManager.GetCache();
            // The warehouse id is read from the session and decides how the warehouse model is
            // built.
            var whId = SessionEx.NewInstanceEachCall.GetSession<string>(Service.Common.Utility.SESSION_ID_WHGID);

            DTO_WMS_WAREHOUSE_INFO TempwhModel = null;

            // For the global warehouse, a warehouse model is copied from the global info and
            // filled with the current user's ids; otherwise the session's warehouse is used.
            if (CommonMethod.IsGlobalWh(whId))
            {
                TempwhModel = CommonMethod.GetGlobalWhInfo().MapData<DTO_WMS_WAREHOUSE_INFO, DTO_WMS_WAREHOUSE_INFO>(new DTO_WMS_WAREHOUSE_INFO());
                TempwhModel.IS_DEFAULT = "Y";
                TempwhModel.USERINFOID = wmsUserInfo.UserInfoId.ToString();
                TempwhModel.USER_ID = wmsUserInfo.UserID;
                TempwhModel.TTID = wmsUserInfo.TTID;
            }
            else
            {
                TempwhModel = CommonHelper.GetWarehouseFromSession();
            }


            //声明容器
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer(TempwhModel != null ? TempwhModel.WH_GID : string.Empty);
            var areaCrud = wmsWorkContext.Resolve<CrudRepository<area>>();//库区CrudRepository
            var uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var inboundCommonMethod = wmsWorkContext.Resolve<InboundCommonMethod>();

            //判空
            if (!objectList.Any())
            {
                // An empty list is rejected before any row is stamped.
                throw new BusinessException(C.R("InboundInfoService_000055"));
            }

            //定义变量接收数据交换结果
            List<ImportInvSerialDTO> importInvSerialDTOList = new List<ImportInvSerialDTO>();

            //为序列号封装数据
            objectList.ForEach(r =>
            {
                var entity = r as ImportInvSerialDTO;
                // Every row is stamped with the resolved warehouse's id and gets its own new
                // SERIAL_GUID.
                entity.WH_ID = TempwhModel.WH_GID;
                entity.SERIAL_GUID = Guid.NewGuid().ToString();
                // A blank status defaults to "20"; the source is fixed as "Import" and
                // FROM_SERIAL_NO copies the row's own serial number.
                entity.SERIAL_STATUS = string.IsNullOrEmpty(entity.SERIAL_STATUS) ? "20" : entity.SERIAL_STATUS;
                entity.SERIAL_FROM = "Import";
                entity.FROM_SERIAL_NO = entity.SERIAL_NO;

                importInvSerialDTOList.Add(entity);
            });

            //序列号重复校验
            importInvSerialDTOList.GroupBy(r => r.SERIAL_NO).ToList().ForEach(r =>
            {
                // As with receipt serials, one repeated serial number anywhere in the import
                // aborts it.
                if (r.Count() > 1)
                {
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000056"), r.Key));
                }
            });

            // The stamped objects are the same instances as those in objectList, so SaveInvSerial
            // sees the fields set above.
            return SaveInvSerial(objectList);
        }

    }
}
