/*
 * Saves a batch of SKU edit records, inserting a new SKU or updating an existing one along with
 * its rule, user-defined fields, barcode, alias, putaway locations and default pack. SetDefault
 * first fills owner defaults into each item. The item is then checked for its owner, class, pack
 * and lot template and, when a system setting enables it, for barcode clashes. It is then written
 * and committed on its own. Checked IDs are kept in lists for the length of the call, so a
 * repeated ID is looked up once. A failing item yields an entry pairing it with a message, and
 * after an exception the tracked changes are detached so they do not reach the next commit. Once
 * every item is done, the caches of six SKU tables are cleared and the error list is returned.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Caching;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class SkuService : BaseService, ISkuService
    {
        /// <summary>
        /// 保存SKU
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveSku(List<SkuEditDTO> objectList)
        {
            // IDs of owners found to exist earlier in this call; an ID found once is not looked up
            // again, so 500 items for one owner cost one owner lookup. The three lists below do
            // the same for classes, packs and lot templates. Only IDs that were found are added,
            // so a missing ID is looked up again for each item that uses it.
            List<string> allowOwnerList = new List<string>();

            List<string> allowClassList = new List<string>();

            List<string> allowPackList = new List<string>();

            List<string> allowLottempList = new List<string>();

            import_setting importSettings = null;

            // Each entry is a two-element List<object> holding the failed item and its message. An
            // item can add several entries when more than one of its barcodes clashes.
            List<object> errorLogList = new List<object>();

            // Items are handled one at a time and each is committed on its own, so a failure in
            // one item leaves the earlier committed items in place. A null objectList throws here
            // before any item is handled.
            for (int i = 0; i < objectList.Count; i++)
            {
                SkuEditDTO objectItem = objectList[i];
                // Defaults are filled before validation, so a pack or lot template taken from the
                // owner is checked like one supplied by the caller. SetDefault runs outside the
                // try, so an exception it throws is not turned into an error entry and ends the
                // whole call.
                SetDefault(objectItem);

                try
                {
                    // Validation stops at the first missing reference. The item gets one entry
                    // built from resource strings around the bad ID, and continue moves to the
                    // next item before anything is written for it.
                    if (!allowOwnerList.Contains(objectItem.OWNER_ID))
                    {
                        var owner = _crud.GetByID<owner>(objectItem.OWNER_ID);
                        if (owner == null)
                        {
                            errorLogList.Add(new List<object>() { objectItem, C.R("SkuManage_000723") + objectItem.OWNER_ID + C.R("Outbound_000393") });
                            continue;
                        }
                        else
                        {
                            allowOwnerList.Add(objectItem.OWNER_ID);
                        }
                    }

                    //判断商品分类
                    if (!allowClassList.Contains(objectItem.SKU_CLASS_ID) && !string.IsNullOrEmpty(objectItem.SKU_CLASS_ID))
                    {
                        var owner = _crud.GetByID<sku_class>(objectItem.SKU_CLASS_ID);
                        if (owner == null)
                        {
                            errorLogList.Add(new List<object>() { objectItem, C.R("SkuManage_000724") + objectItem.SKU_CLASS_ID + C.R("Outbound_000393") });
                            continue;
                        }
                        else
                        {
                            allowClassList.Add(objectItem.SKU_CLASS_ID);
                        }
                    }

                    //判断包装类型
                    if (!allowPackList.Contains(objectItem.PACK_ID))
                    {
                        var owner = _crud.GetByID<pack>(objectItem.PACK_ID);
                        if (owner == null)
                        {
                            errorLogList.Add(new List<object>() { objectItem, C.R("SkuManage_000725") + objectItem.PACK_ID + C.R("Outbound_000393") });
                            continue;
                        }
                        else
                        {
                            allowPackList.Add(objectItem.PACK_ID);
                        }
                    }

                    //判断批次模板
                    if (!allowLottempList.Contains(objectItem.LOT_TEMPLATE_ID))
                    {
                        var owner = _crud.GetByID<lot_template>(objectItem.LOT_TEMPLATE_ID);
                        if (owner == null)
                        {
                            errorLogList.Add(new List<object>() { objectItem, C.R("SkuManage_000726") + objectItem.LOT_TEMPLATE_ID + C.R("Outbound_000393") });
                            continue;
                        }
                        else
                        {
                            allowLottempList.Add(objectItem.LOT_TEMPLATE_ID);
                        }
                    }
                    var udflist = ReflectionTool.GetPropertyInfosFromCache(typeof(SkuEditDTO)).Where(w => w.Name.Contains("B_UDF")).ToList();
                    List<sku_barcode_list> barcodelist = new List<sku_barcode_list>();
                    // Rows already stored in the barcode list for this owner and SKU. They are the
                    // baseline for the duplicate check, and later they are used to find Master
                    // rows that must not be added twice.
                    var oldbarcodedataList = _crud.GetByQuery<sku_barcode_list>(q => q.OWNER_ID == objectItem.OWNER_ID && q.SKU_ID == objectItem.SKU_ID, true);
                    // Fills barcodelist for this item from the DTO and the stored rows; the
                    // duplicate check and both save paths below work on this list.
                    BuildSkuBarcodeList(objectItem, barcodelist, oldbarcodedataList);

                    //数据库系统配置 条码不允许重复
                    var isSystemCheckbarCodeRepeat = CacheMethod.GetSysSetting("SYS-10107", _unity);
                    // The duplicate check runs only when the setting row exists and its value
                    // equals LocalConst.Y; any other value, or a missing row, lets repeated
                    // barcodes through.
                    if (isSystemCheckbarCodeRepeat != null && !string.IsNullOrEmpty(isSystemCheckbarCodeRepeat.VALUE) && isSystemCheckbarCodeRepeat.VALUE == LocalConst.Y)
                    {
                        //SKU条码是否重复
                        List<string> codeList = barcodelist.Select(x => x.BARCODE).ToList();
                        List<string> oldcodeList = oldbarcodedataList.Select(x => x.BARCODE).ToList();
                        // Searches every owner and SKU for any of the item's barcodes. A hit whose
                        // barcode is already stored for this SKU is ignored, so resaving an
                        // unchanged SKU does not clash with itself. Example: the item builds A and
                        // B, this SKU already has A, and another SKU has B; only B is reported,
                        // and the item is skipped.
                        var skuBarcodes = _crud.GetByQuery<sku_barcode_list>(n => codeList.Contains(n.BARCODE), true);
                        if (skuBarcodes != null && skuBarcodes.Count > 0)
                        {
                            var exist = false;
                            foreach (var item in skuBarcodes)
                            {
                                if (!oldcodeList.Contains(item.BARCODE))
                                {
                                    exist = true;
                                    errorLogList.Add(new List<object>() { objectItem, C.R("SkuManage_000707") + item.BARCODE + C.R("SkuManage_000727") });
                                }
                            }
                            // Every clashing barcode is logged before the item is skipped, so the
                            // caller sees all of them in one pass.
                            if (exist)
                            {
                                continue;
                            }
                        }
                    }

                    // The composite owner plus SKU lookup decides the branch. With no row, every
                    // table is inserted. With an existing row, each companion table is updated or
                    // inserted on its own.
                    sku skumodel = _crud.GetByID<sku>(objectItem.OWNER_ID, objectItem.SKU_ID);
                    // Both branches below assign this before Notify uses it: the insert path
                    // creates a rule, and the update path either loads one or inserts one.
                    sku_rule sku_rulemodel = null;

                    if (skumodel == null)
                    {
                        //查询导入设置
                        CommonMethod.CheckUpdateData("INSERT", importSettings, null);

                        #region 插入sku主表
                        // For a new SKU the sku and sku_rule rows are always inserted, while the
                        // udf, barcode and alias rows follow only when they carry data.
                        skumodel = new sku();
                        //映射
                        WmsAutoMapper.Mapper.Map(objectItem, skumodel);
                        //封装公共
                        AutoFillModelData(skumodel);
                        //对空字符串或数字0进行转换，行业，产地等预制项填NULL
                        CommonMethod.ConvertNULL(skumodel);
                        _crud.Insert(skumodel);

                        #endregion

                        #region 插入sku_rule表
                        sku_rulemodel = new sku_rule();
                        //映射
                        WmsAutoMapper.Mapper.Map(objectItem, sku_rulemodel);
                        //封装公共
                        AutoFillModelData(sku_rulemodel);
                        //对空字符串或数字0进行转换，行业，产地等预制项填NULL
                        CommonMethod.ConvertNULL(sku_rulemodel);
                        _crud.Insert(sku_rulemodel);

                        #endregion

                        #region 插入sku_udf表
                        //插入udf数据
                        var sku_udfmodel = new sku_udf();
                        WmsAutoMapper.Mapper.Map(objectItem, sku_udfmodel);

                        // The row is inserted only when DTOValueIsNull returns false for it, with
                        // SKU_ID in the list of names it is given. The same test guards the
                        // barcode and alias rows in both branches.
                        if (!CommonMethod.DTOValueIsNull(sku_udfmodel, new string[] { "SKU_ID" }))
                        {
                            //封装公共
                            AutoFillModelData(sku_udfmodel);
                            CommonMethod.ConvertNULL(sku_udfmodel);
                            _crud.Insert(sku_udfmodel);
                        }

                        #endregion

                        #region 插入sku_barcode表
                        //插入sku_barcode数据
                        var sku_barcodemodel = new sku_barcode();
                        WmsAutoMapper.Mapper.Map(objectItem, sku_barcodemodel);
                        if (!CommonMethod.DTOValueIsNull(sku_barcodemodel, new string[] { "SKU_ID" }))
                        {
                            //封装公共
                            AutoFillModelData(sku_barcodemodel);
                            CommonMethod.ConvertNULL(sku_barcodemodel);
                            _crud.Insert(sku_barcodemodel);
                            //先删除虚拟商品
                            CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SKU_BARCODE_LIST",
                                new List<string>() { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE", "BARCODE_FROM" },
                                new List<string>() { sku_barcodemodel.OWNER_ID, sku_barcodemodel.SKU_ID, LocalConst.Y, "Warehouse" });
                            // The delete above matches owner, SKU, IS_SKU_BARCODE = Y and
                            // BARCODE_FROM = Warehouse, and it is issued before barcodelist joins
                            // the context, so the new list replaces those rows instead of adding
                            // to them. List rows are added only when the sku_barcode row itself
                            // was inserted.
                            if (barcodelist.Count > 0)
                            {
                                _unitofWork.DataContext.sku_barcode_list.AddRange(barcodelist);
                            }
                        }

                        #endregion

                        #region 插入sku_alias表
                        //插入sku_alias数据
                        var sku_aliasmodel = new sku_alias();
                        WmsAutoMapper.Mapper.Map(objectItem, sku_aliasmodel);
                        if (!CommonMethod.DTOValueIsNull(sku_aliasmodel, new string[] { "SKU_ID" }))
                        {
                            //封装公共
                            AutoFillModelData(sku_aliasmodel);
                            CommonMethod.ConvertNULL(sku_aliasmodel);
                            _crud.Insert(sku_aliasmodel);
                        }

                        #endregion

                        #region 插入SKU上架库位表
                        // A single putaway location gets one sku_putaway row. The lookup by owner,
                        // SKU and location stops a second row for a location that is already
                        // linked.
                        if (!string.IsNullOrEmpty(objectItem.PUTAWAY_LOC))
                        {
                            var loc = _crud.GetByID<sku_putaway>(objectItem.OWNER_ID, objectItem.SKU_ID, objectItem.PUTAWAY_LOC);
                            if (loc == null)
                            {
                                var skuLoc = new sku_putaway
                                {
                                    WH_ID = objectItem.WH_ID,
                                    OWNER_ID = objectItem.OWNER_ID,
                                    SKU_ID = objectItem.SKU_ID,
                                    LOC = objectItem.PUTAWAY_LOC
                                };

                                AutoFillModelData(skuLoc);

                                _crud.Insert(skuLoc);
                            }
                        }
                        //根据库位组批量插入sku上架库位
                        if (!string.IsNullOrEmpty(objectItem.LOC_GROUP))
                        {
                            // Every location whose LOC_GROUP equals the item's group gets a
                            // sku_putaway row, skipping those already linked. Example: the group
                            // holds L1, L2 and L3 and L2 is already linked, so rows for L1 and L3
                            // are added. One lookup runs per location in the group.
                            var locList = _crud.GetByQuery(
                                 (Expression<Func<location, bool>>)(q => q.LOC_GROUP == objectItem.LOC_GROUP)
                                , true).ToList();

                            if (locList.Count > 0)
                            {
                                var skuLocList = new List<sku_putaway>();
                                foreach (var item in locList)
                                {
                                    var loc = _crud.GetByID<sku_putaway>(objectItem.OWNER_ID, objectItem.SKU_ID, item.LOC);

                                    if (loc == null)
                                    {
                                        var skuLoc = new sku_putaway
                                        {
                                            WH_ID = objectItem.WH_ID,
                                            OWNER_ID = objectItem.OWNER_ID,
                                            SKU_ID = objectItem.SKU_ID,
                                            LOC = item.LOC
                                        };

                                        AutoFillModelData(skuLoc);

                                        skuLocList.Add(skuLoc);
                                    }
                                }
                                // The new rows join the context in one call and are written by the
                                // per-item Commit.
                                _unitofWork.DataContext.sku_putaway.AddRange(skuLocList);
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        #region  更新sku主表

                        if (importSettings != null)
                        {
                            // When import settings are present, CheckUpdateData receives the item
                            // and the stored row mapped back to a DTO, and its result replaces
                            // objectItem for every step that follows.
                            objectItem = CommonMethod.CheckUpdateData("UPDATE", importSettings, objectItem, WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(skumodel, new SkuEditDTO())) as SkuEditDTO;
                        }

                        // The DTO is mapped onto the tracked sku row, so fields it carries
                        // overwrite the stored values before Update.
                        WmsAutoMapper.Mapper.Map(objectItem, skumodel);
                        //封装公共
                        AutoFillModelData(skumodel);
                        CommonMethod.ConvertNULL(skumodel);
                        _crud.Update(skumodel);

                        #endregion

                        #region 更新sku_rule表

                        // A SKU saved earlier without a rule row gets one here, with its putaway
                        // rows built the same way as for a new SKU.
                        sku_rulemodel = _crud.GetByID<sku_rule>(objectItem.OWNER_ID, objectItem.SKU_ID);
                        if (sku_rulemodel == null)
                        {
                            //如果sku_rule表没有记录，则插入sku_rule记录
                            sku_rulemodel = new sku_rule();
                            WmsAutoMapper.Mapper.Map(objectItem, sku_rulemodel);
                            AutoFillModelData(sku_rulemodel);
                            CommonMethod.ConvertNULL(sku_rulemodel);
                            _crud.Insert(sku_rulemodel);
                            //插入SKU上架库位表
                            if (!string.IsNullOrEmpty(objectItem.PUTAWAY_LOC))
                            {
                                var loc = _crud.GetByID<sku_putaway>(objectItem.OWNER_ID, objectItem.SKU_ID, objectItem.PUTAWAY_LOC);
                                if (loc == null)
                                {
                                    var skuLoc = new sku_putaway
                                    {
                                        WH_ID = objectItem.WH_ID,
                                        OWNER_ID = objectItem.OWNER_ID,
                                        SKU_ID = objectItem.SKU_ID,
                                        LOC = objectItem.PUTAWAY_LOC
                                    };

                                    AutoFillModelData(skuLoc);

                                    _crud.Insert(skuLoc);
                                }
                            }
                            //根据库位组批量插入sku上架库位
                            if (!string.IsNullOrEmpty(objectItem.LOC_GROUP))
                            {
                                var locList = _crud.GetByQuery(
                                     (Expression<Func<location, bool>>)(q => q.LOC_GROUP == objectItem.LOC_GROUP)
                                    , true).ToList();

                                if (locList.Count > 0)
                                {
                                    var skuLocList = new List<sku_putaway>();
                                    foreach (var item in locList)
                                    {
                                        var loc = _crud.GetByID<sku_putaway>(objectItem.OWNER_ID, objectItem.SKU_ID, item.LOC);

                                        if (loc == null)
                                        {
                                            var skuLoc = new sku_putaway
                                            {
                                                WH_ID = objectItem.WH_ID,
                                                OWNER_ID = objectItem.OWNER_ID,
                                                SKU_ID = objectItem.SKU_ID,
                                                LOC = item.LOC
                                            };

                                            AutoFillModelData(skuLoc);

                                            skuLocList.Add(skuLoc);
                                        }
                                    }
                                    _unitofWork.DataContext.sku_putaway.AddRange(skuLocList);
                                }
                            }
                        }
                        else
                        {
                            // This comparison and the putaway one below read sku_rulemodel before
                            // the mapping further down overwrites it with the item, so they see
                            // the stored group and location. If they ran after that mapping, every
                            // comparison would be equal and the changes would be skipped.
                            if (!string.IsNullOrEmpty(objectItem.LOC_GROUP) && objectItem.LOC_GROUP != sku_rulemodel.LOC_GROUP)
                            {
                                //把以前的默认库位组删掉
                                var locList = _crud.GetByQuery(
                                     (Expression<Func<location, bool>>)(q => q.LOC_GROUP == objectItem.LOC_GROUP)
                                    , true).ToList();

                                // Rows for the locations of the item's group are deleted and then
                                // added again, one per location. Example: stored group G1 and item
                                // group G2 holding L1 and L2, so the rows for L1 and L2 are
                                // removed and recreated. An empty or unchanged group leaves the
                                // putaway rows untouched.
                                if (locList.Count > 0)
                                {
                                    var locs = locList.Select(s => s.LOC).ToList();
                                    _crud.Delete<sku_putaway>(d => d.OWNER_ID == sku_rulemodel.OWNER_ID && d.SKU_ID == sku_rulemodel.SKU_ID && locs.Contains(d.LOC));
                                    //重新生成默认库位
                                    var skuLocList = new List<sku_putaway>();
                                    foreach (var item in locList)
                                    {
                                        var skuLoc = new sku_putaway
                                        {
                                            WH_ID = objectItem.WH_ID,
                                            OWNER_ID = objectItem.OWNER_ID,
                                            SKU_ID = objectItem.SKU_ID,
                                            LOC = item.LOC
                                        };
                                        AutoFillModelData(skuLoc);
                                        skuLocList.Add(skuLoc);
                                    }
                                    _unitofWork.DataContext.sku_putaway.AddRange(skuLocList);
                                }
                            }

                            // Example: stored PUTAWAY_LOC L1 and item L2, so the L1 row is deleted
                            // and an L2 row is inserted. An empty or unchanged location leaves the
                            // row as it is.
                            if (!string.IsNullOrEmpty(objectItem.PUTAWAY_LOC) && objectItem.PUTAWAY_LOC != sku_rulemodel.PUTAWAY_LOC)
                            {
                                // 把以前上架库位删掉
                                _crud.Delete<sku_putaway>(d => d.OWNER_ID == sku_rulemodel.OWNER_ID && d.SKU_ID == sku_rulemodel.SKU_ID && d.LOC == sku_rulemodel.PUTAWAY_LOC);

                                var skuLoc = new sku_putaway
                                {
                                    WH_ID = objectItem.WH_ID,
                                    OWNER_ID = objectItem.OWNER_ID,
                                    SKU_ID = objectItem.SKU_ID,
                                    LOC = objectItem.PUTAWAY_LOC
                                };

                                AutoFillModelData(skuLoc);

                                _crud.Insert(skuLoc);
                            }

                            if (importSettings != null)
                            {
                                objectItem = CommonMethod.CheckUpdateData("UPDATE", importSettings, objectItem, WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(sku_rulemodel, new SkuEditDTO())) as SkuEditDTO;
                            }

                            WmsAutoMapper.Mapper.Map(objectItem, sku_rulemodel);
                            AutoFillModelData(sku_rulemodel);
                            CommonMethod.ConvertNULL(sku_rulemodel);
                            _crud.Update(sku_rulemodel);
                        }

                        #endregion

                        #region 更新sku_udf表

                        //更新sku_udf表
                        sku_udf sku_udfmodel = _crud.GetByID<sku_udf>(objectItem.OWNER_ID, objectItem.SKU_ID);

                        // The udf, barcode and alias tables all follow one rule. A stored row is
                        // updated. When there is none, a new row is inserted only if the mapped
                        // row carries data.
                        if (sku_udfmodel == null)
                        {
                            //如果sku_udf表没有记录，则插入sku_udf记录
                            sku_udfmodel = new sku_udf();
                            WmsAutoMapper.Mapper.Map(objectItem, sku_udfmodel);

                            if (!CommonMethod.DTOValueIsNull(sku_udfmodel, new string[] { "SKU_ID" }))
                            {
                                //封装公共
                                AutoFillModelData(sku_udfmodel);
                                CommonMethod.ConvertNULL(sku_udfmodel);
                                _crud.Insert(sku_udfmodel);
                            }
                        }
                        else
                        {
                            if (importSettings != null)
                            {
                                objectItem = CommonMethod.CheckUpdateData("UPDATE", importSettings, objectItem, WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(sku_udfmodel, new SkuEditDTO())) as SkuEditDTO;
                            }

                            WmsAutoMapper.Mapper.Map(objectItem, sku_udfmodel);
                            AutoFillModelData(sku_udfmodel);
                            CommonMethod.ConvertNULL(sku_udfmodel);
                            _crud.Update(sku_udfmodel);
                        }

                        #endregion

                        #region 更新sku_barcode表
                        //更新sku_barcode表
                        sku_barcode sku_barcodemodel = _crud.GetByID<sku_barcode>(objectItem.OWNER_ID, objectItem.SKU_ID);
                        if (sku_barcodemodel == null)
                        {
                            //如果sku_barcode表没有记录，则插入sku_barcode记录
                            sku_barcodemodel = new sku_barcode();
                            WmsAutoMapper.Mapper.Map(objectItem, sku_barcodemodel);
                            if (!CommonMethod.DTOValueIsNull(sku_barcodemodel, new string[] { "SKU_ID" }))
                            {
                                //封装公共
                                AutoFillModelData(sku_barcodemodel);
                                CommonMethod.ConvertNULL(sku_barcodemodel);
                                _crud.Insert(sku_barcodemodel);
                                //先删除虚拟商品
                                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SKU_BARCODE_LIST",
                                    new List<string>() { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE", "BARCODE_FROM" },
                                    new List<string>() { sku_barcodemodel.OWNER_ID, sku_barcodemodel.SKU_ID, LocalConst.Y, "Warehouse" });
                                if (barcodelist.Count > 0)
                                {
                                    // Stored Master rows do not match the Warehouse delete above,
                                    // so adding the same barcode again would store it twice. Each
                                    // stored Master row removes at most one matching entry.
                                    // Example: stored A (Master) and B (Warehouse) with list A and
                                    // B, so only B is added back.
                                    if (isSystemCheckbarCodeRepeat != null && !string.IsNullOrEmpty(isSystemCheckbarCodeRepeat.VALUE) && isSystemCheckbarCodeRepeat.VALUE == LocalConst.Y)
                                    {
                                        //如果多个收货工具明细相同条码验证
                                        for (int j = 0; j < oldbarcodedataList.Count; j++)
                                        {
                                            var skuBarcode = barcodelist.FirstOrDefault(r => r.SKU_ID == oldbarcodedataList[j].SKU_ID && r.BARCODE == oldbarcodedataList[j].BARCODE && oldbarcodedataList[j].BARCODE_FROM == "Master");
                                            if (skuBarcode != null)
                                            {
                                                barcodelist.Remove(skuBarcode);
                                            }
                                        }
                                    }
                                    if (barcodelist.Count > 0)
                                    {
                                        _unitofWork.DataContext.sku_barcode_list.AddRange(barcodelist);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (importSettings != null)
                            {
                                objectItem = CommonMethod.CheckUpdateData("UPDATE", importSettings, objectItem, WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(sku_barcodemodel, new SkuEditDTO())) as SkuEditDTO;
                            }

                            WmsAutoMapper.Mapper.Map(objectItem, sku_barcodemodel);
                            AutoFillModelData(sku_barcodemodel);
                            CommonMethod.ConvertNULL(sku_barcodemodel);
                            _crud.Update(sku_barcodemodel);

                            //根据OWNER_ID  SKU_ID 站点删除虚拟商品
                            BuildSkuBarcodeList(objectItem, barcodelist, oldbarcodedataList);
                            // The list built at the start of the item has just been passed to
                            // BuildSkuBarcodeList again, after sku_barcode was updated. The
                            // Warehouse rows for this SKU are deleted here before the list is
                            // added back.
                            CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SKU_BARCODE_LIST",
                                new List<string>() { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE", "BARCODE_FROM" },
                                new List<string>() { sku_barcodemodel.OWNER_ID, sku_barcodemodel.SKU_ID, LocalConst.Y, "Warehouse" });
                            if (barcodelist.Count > 0)
                            {
                                if (isSystemCheckbarCodeRepeat != null && !string.IsNullOrEmpty(isSystemCheckbarCodeRepeat.VALUE) && isSystemCheckbarCodeRepeat.VALUE == LocalConst.Y)
                                {
                                    //如果多个收货工具明细相同条码验证
                                    for (int j = 0; j < oldbarcodedataList.Count; j++)
                                    {
                                        var skuBarcode = barcodelist.FirstOrDefault(r => r.SKU_ID == oldbarcodedataList[j].SKU_ID && r.BARCODE == oldbarcodedataList[j].BARCODE && oldbarcodedataList[j].BARCODE_FROM == "Master");
                                        if (skuBarcode != null)
                                        {
                                            barcodelist.Remove(skuBarcode);
                                        }
                                    }
                                }
                                if (barcodelist.Count > 0)
                                {
                                    // Empty names fall back to the sku row's names. Each row is
                                    // marked Warehouse, which puts it under the Warehouse part of
                                    // the delete filter the next time this SKU is saved.
                                    barcodelist.ForEach(f =>
                                    {
                                        f.SKU_NAME = string.IsNullOrEmpty(f.SKU_NAME) ? skumodel.SKU_NAME : f.SKU_NAME;
                                        f.SKU_NAME2 = string.IsNullOrEmpty(f.SKU_NAME2) ? skumodel.SKU_NAME2 : f.SKU_NAME2;
                                        f.BARCODE_FROM = "Warehouse";
                                        AutoFillModelData(f);
                                    });
                                    _unitofWork.DataContext.sku_barcode_list.AddRange(barcodelist);
                                }
                            }
                        }
                        #endregion

                        #region 插入sku_alias表

                        //插入sku_alias数据
                        var sku_aliasmodel = _crud.GetByID<sku_alias>(objectItem.OWNER_ID, objectItem.SKU_ID);
                        if (sku_aliasmodel == null)
                        {
                            sku_aliasmodel = new sku_alias();
                            WmsAutoMapper.Mapper.Map(objectItem, sku_aliasmodel);
                            if (!CommonMethod.DTOValueIsNull(sku_aliasmodel, new string[] { "SKU_ID" }))
                            {
                                //封装公共
                                AutoFillModelData(sku_aliasmodel);
                                CommonMethod.ConvertNULL(sku_aliasmodel);
                                _crud.Insert(sku_aliasmodel);
                            }
                        }
                        else
                        {
                            if (importSettings != null)
                            {
                                objectItem = CommonMethod.CheckUpdateData("UPDATE", importSettings, objectItem, WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(sku_aliasmodel, new SkuEditDTO())) as SkuEditDTO;
                            }

                            WmsAutoMapper.Mapper.Map(objectItem, sku_aliasmodel);

                            AutoFillModelData(sku_aliasmodel);
                            CommonMethod.ConvertNULL(sku_aliasmodel);
                            _crud.Update(sku_aliasmodel);
                        }

                        #endregion
                    }

                    //如果主供应商存在，则保存主供应商，反之不保存
                    SaveExistsFirstChoiceVendor(skumodel.OWNER_ID, skumodel.SKU_ID, skumodel);
                    //保存udf树形菜单
                    WorkContextExtensions.CR<UdfMethod>(_unity, _udfmethod).SaveUdfData(skumodel, objectItem, WorkContextExtensions.CR<UnitOfWork<scmwmsContext>>(_unity, _unitofWork).DataContext);

                    #region 默认包装箱
                    // Example: the SKU has packs P1 (default) and P2, and the item brings P3. P3
                    // is inserted as the inbound and outbound default, and P1 and P2 are set to N.
                    // The list is read before the insert, so the new row is not cleared in the
                    // loop. If the item's pack is already linked, no default flag changes.
                    if (!string.IsNullOrEmpty(objectItem.PACK_ID))
                    {
                        var list = _crud.GetByQuery<sku_pack>(s => s.SKU_ID == objectItem.SKU_ID && s.OWNER_ID == objectItem.OWNER_ID);
                        var skuPack = list.FirstOrDefault(s => s.PACK_ID == objectItem.PACK_ID);
                        if (skuPack == null)
                        {
                            skuPack = new sku_pack() { PACK_ID = objectItem.PACK_ID, SKU_ID = objectItem.SKU_ID, OWNER_ID = objectItem.OWNER_ID, IS_IN_DEFAULT = LocalConst.Y, IS_OT_DEFAULT = LocalConst.Y };
                            AutoFillModelData(skuPack);
                            _crud.Insert(skuPack);
                            list.ForEach(pack =>
                            {
                                pack.IS_IN_DEFAULT = LocalConst.N;
                                pack.IS_OT_DEFAULT = LocalConst.N;
                                AutoFillModelData(pack);
                                _crud.Update(pack);
                            });
                        }
                    }
                    #endregion

                    // Notify gets the sku and sku_rule rows, then Commit writes everything the
                    // item queued. An exception from either one lands in the catch below.
                    UnitOfWorkExtension.Notify(_unitofWork, _unity, new List<object>() { skumodel, sku_rulemodel });

                    _unitofWork.Commit(true);

                }
                catch (Exception ex)
                {
                    // The entry carries only the exception message, and the loop then goes on with
                    // the next item.
                    errorLogList.Add(new List<object>() { objectItem, ex.Message });
                    // Pending changes from this item are dropped so the next item starts clean.
                    foreach (var entry in _unitofWork.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                }
            }

            // Caches for six SKU tables are cleared once after the loop, whether or not any item
            // succeeded, so later reads do not return rows cached before this call.
            CacheMethod.ClearCache<sku>();
            CacheMethod.ClearCache<sku_rule>();
            CacheMethod.ClearCache<sku_udf>();
            CacheMethod.ClearCache<sku_barcode>();
            CacheMethod.ClearCache<sku_alias>();
            CacheMethod.ClearCache<sku_putaway>();

            // An empty list means every item was saved.
            return errorLogList;
        }

        /// <summary>
        /// An item without a pack or lot template takes its owner's (the owner fallback of
        /// BaseInfoService.SetSkuDefaultRule); an unknown owner is reported by SaveSku itself.
        /// </summary>
        public void SetDefault(SkuEditDTO item)
        {
            // An item without an owner is left unchanged here.
            if (string.IsNullOrEmpty(item.OWNER_ID))
            {
                return;
            }
            // This owner lookup runs for every item, apart from the cached check in SaveSku. An
            // unknown owner leaves the item unchanged.
            var ownerModel = _crud.GetByID<owner>(item.OWNER_ID);
            if (ownerModel == null)
            {
                return;
            }
            // Only empty values are replaced. Example: an empty PACK_ID with owner pack P1 becomes
            // P1, while an item with P2 keeps P2. LOT_TEMPLATE_ID follows the same rule.
            if (string.IsNullOrEmpty(item.PACK_ID))
            {
                item.PACK_ID = ownerModel.PACK_ID;
            }
            if (string.IsNullOrEmpty(item.LOT_TEMPLATE_ID))
            {
                item.LOT_TEMPLATE_ID = ownerModel.LOT_TEMPLATE_ID;
            }
        }
    }
}
