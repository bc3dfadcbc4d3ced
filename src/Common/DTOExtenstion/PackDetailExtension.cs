/*
 * Fills a list-typed property on each pack DTO with that pack's detail rows, each mapped into a
 * new DtoType object with its unit name added. Each DTO is first turned into a pack that is linked
 * back to its DTO. When the DTO has no PACK_ID property, pack IDs are found instead from sku rows,
 * looked up by owner and SKU ID. Details for all pack IDs come from one query and are then
 * filtered by pack level or quantity. Unit names come from a second query before the lists are
 * built pack by pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 包装明细属性补全
    /// </summary>
    public class PackDetailExtension : DTOExtensionAbstract<pack>
    {
        public PackDetailExtension(Type dtoType) : base(dtoType)
        {
        }

        /// <summary>
        /// 业务DTO扩展通用方法
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="objs"></param>
        public override void Extend<TPackDTO>(CrudRepositoryBase repo, List<TPackDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // The target is the first public property of the DTO whose type equals propType; if
            // there is none, nothing is filled.
            PropertyInfo propInfo = typeof(TPackDTO).GetProperties()
                .FirstOrDefault(n => n.PropertyType == propType);
            if (propInfo == null)
            {
                return;
            }
            //上下文存储info实体
            Dictionary<pack, TPackDTO> dicPack = new Dictionary<pack, TPackDTO>();
            var packIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TPackDTO), "PACK_ID");
            PropertyInfo ownerIdProp = null, skuIdProp = null;
            //入库单传入包装ID
            Dictionary<TPackDTO, pack> pdics = new Dictionary<TPackDTO, pack>();
            // Without PACK_ID, the owner and SKU properties are looked up under the
            // Prefix-prefixed name first and then under the plain name; if either is missing the
            // method stops, because pack IDs could not be resolved.
            if (packIdProp == null)
            {
                if (!string.IsNullOrEmpty(Prefix))
                {
                    ownerIdProp =
                        ReflectionTool.GetPropertyInfoFromCache(typeof(TPackDTO), Prefix + "OWNER_ID");
                }
                if (ownerIdProp == null)
                {
                    ownerIdProp =
                        ReflectionTool.GetPropertyInfoFromCache(typeof(TPackDTO), "OWNER_ID");
                }
                if (!string.IsNullOrEmpty(Prefix))
                {
                    skuIdProp =
                        ReflectionTool.GetPropertyInfoFromCache(typeof(TPackDTO), Prefix + "SKU_ID");
                }
                if (skuIdProp == null)
                {
                    skuIdProp =
                        ReflectionTool.GetPropertyInfoFromCache(typeof(TPackDTO), "SKU_ID");
                }
                if (ownerIdProp == null || skuIdProp == null)
                {
                    return;
                }
            }
            foreach (var dto in objs)
            {
                pack pack = null;
                // A failed mapping is swallowed and replaced by an empty pack that carries only
                // the PACK_ID read from the DTO, when that property exists.
                try
                {
                    pack = WmsAutoMapper.Mapper.Map<TPackDTO, pack>(dto);
                }
                catch
                {
                    pack = new pack();
                    //入库时不一定知道包装ID
                    if (packIdProp != null)
                    {
                        pack.PACK_ID = packIdProp.GetValue(dto)?.ToString();
                    }
                }
                // Each pack is a new object, so these keys never collide; pdics is keyed by DTO
                // instead, so Add throws if the same DTO appears twice in objs.
                dicPack.Add(pack, dto);
                if (packIdProp == null)
                {
                    //入库时不一定知道包装ID
                    pdics.Add(dto, pack);
                }
            }

            var packIds = new List<string>();
            if (packIdProp != null)
            {
                packIds = dicPack.Keys.Select(n => n.PACK_ID).Distinct().ToList();
            }
            else
            {
                //入库单中传入包装ID为空：先根据物料ID获得pack_id,然后再查询明细
                packIds = new List<string>();
                // Groups DTOs by owner and SKU joined with '|'; e.g. two DTOs with owner O1 and
                // SKU S1 plus one with O1 and S2 give key O1|S1 with two entries and key O1|S2
                // with one.
                var ownerSkus = objs.Select(n =>
                        new em<string, string, TPackDTO>(Convert.ToString(ownerIdProp.GetValue(n)),
                            Convert.ToString(skuIdProp.GetValue(n)), n)).GroupBy(n => n.OwnerId + "|" + n.SkuId)
                    .ToDictionary(n => n.Key, n => n.ToList());

                // Regrouping by owner means one sku query per owner; in the example, O1 is queried
                // once for S1 and S2, and each returned row writes its PACK_ID onto the packs of
                // every DTO under its key.
                foreach (var ownerSku in ownerSkus.Values.SelectMany(n => n).GroupBy(n => n.OwnerId))
                {
                    var ownerId = ownerSku.Key;
                    var skuIds = ownerSku.Select(n => n.SkuId).Distinct().ToList();
                    var skuResult = repo.GetQueryableByQuery<sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), false);
                    var list = skuResult.Select(n => new en<string, string, string>(n.OWNER_ID, n.SKU_ID, n.PACK_ID)).ToList();
                    packIds.AddRange(list.Select(n => n.PACK_ID).Distinct());
                    foreach (var item in list)
                    {
                        var key = $"{item.OWNER_ID}|{item.SKU_ID}";
                        if (ownerSkus.ContainsKey(key))
                        {
                            foreach (var em in ownerSkus[key])
                            {
                                pdics[em.OrgObj].PACK_ID = item.PACK_ID;
                            }
                        }
                    }
                }
            }
            var details = repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID), true, false);
            if (param != null && param.Count > 0)
            {
                //是否按层级过滤：使用^分隔  eg:BOX^CS
                var packLevelText = param[0];
                if (!string.IsNullOrEmpty(packLevelText))
                {
                    var packLevels = packLevelText.Split('^');
                    details = details.Where(n => packLevels.Contains(n.PACK_LEVEL)).OrderBy(n => n.PACK_LEVEL).ToList();
                }
            }
            else
            {
                // Without param, only details with PACK_QTY above zero are kept; sorting by
                // PACK_LEVEL sets the order of each output list.
                details = details.Where(n => n.PACK_QTY > 0).OrderBy(n => n.PACK_LEVEL).ToList();
            }

            var uomIDs = details.Select(d => d.UOM_ID).Distinct().ToList();
            var uoms = repo.GetByQuery<uom>(n => uomIDs.Contains(n.UOM_ID), true, false);
            foreach (var pair in dicPack)
            {
                var pack = pair.Key;
                var list = details.Where(n => n.PACK_ID == pack.PACK_ID).ToList();
                if (list != null)
                {
                    // A fresh propType list is built for every pack and set even when no detail
                    // matches, so such a DTO gets an empty list.
                    var dtoResult = Activator.CreateInstance(propType) as IList;
                    foreach (var packDetail in list)
                    {
                        //详细信息dto
                        var packDetailDTO = WmsAutoMapper.Mapper.Map<pack_detail, object>(packDetail, Activator.CreateInstance(DtoType));
                        var uom = uoms?.FirstOrDefault(d => d.UOM_ID == packDetail.UOM_ID);
                        //详细信息计量单位名称
                        var uomNameProp = packDetailDTO.GetType().GetProperty("UOM_NAME");
                        if (uomNameProp != null)
                        {
                            uomNameProp.SetValue(packDetailDTO, uom?.UOM_NAME);
                        }
                        dtoResult.Add(packDetailDTO);
                    }
                    propInfo.SetValue(pair.Value, dtoResult);
                }
            }
        }
    }
}
