/*
 * Finishes stockup containers for a wave, builds case-label print rows for a wave, looks up
 * package details for SKUs, converts each-unit quantities into pack quantities, and hands off wave
 * detail queries to ShippingWaveService. The container method resolves its repositories from unity
 * on every call and writes all of its updates through one _unitofWork.Commit. The pack lookups
 * build a fresh SkuPackService each time and set its key with Init or SetData before asking for
 * packs. The print method filters by the user's authorised locations before it builds any rows.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Query;
using Quantum.FrameWorkCore.CommonModels.WebApi;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Internal;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Collects the shipping orders on the wave and the stockup details that fill container
        /// tolpnid. From those it works out whether the container is fully or partly picked, then
        /// stamps the container's status record and closes the details. The result is never
        /// assigned, so the method always returns an empty string.
        /// </summary>
        public string UpdateWaveStockupContainer(string WaveId, string toloc, string tolpnid, string Iscompel = "N", bool IsUpdateContainerStatus = true)
        {
            string result = string.Empty;
            DTO_LOGIN_USER_INFO lm = UserContext.GetLoginUser();
            CrudRepository<wave_detail> shiprepo = unity.Resolve<CrudRepository<wave_detail>>();
            CrudRepository<shipping_container> cnrepo = unity.Resolve<CrudRepository<shipping_container>>();
            CrudRepository<shipping_container_status> cnsrepo = unity.Resolve<CrudRepository<shipping_container_status>>();
            CrudRepository<shipping_stockup_detail> cnsdrepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            try
            {
                var shipwavedetail = shiprepo.GetByQuery(s => s.WAVE_ID == WaveId);
                var shiporderids = shipwavedetail.Select(s =>{ return s.SHIPPING_ORDER_ID; }).Distinct().ToList();
                // Only details whose TO_LPN_ID is this container count, so other containers on the
                // same orders leave the status unchanged.
                var cnlis = cnsdrepo.GetByQuery(s => shiporderids.Contains(s.SHIPPING_ORDER_ID)&&s.TO_LPN_ID==tolpnid);
                if (cnlis!=null&&cnlis.Count>0)
                {
                    var shippcontainer = cnrepo.GetByQuery(s => s.SHIPPING_CONTAINER_ID == tolpnid).FirstOrDefault();

                    // The nullable sums decide the status. Stockup 10 with picked 6 gives
                    // PartPick, and picked 10 gives Pick.
                    decimal? sumqty = cnlis.Sum(s => { return s.STOCKUP_QTY; });
                    decimal? pickedqty = cnlis.Sum(s => { return s.PICKED_QTY; });
                    int cnstatus = ShippingContainerStatus.PartPick;
                    if (pickedqty == sumqty)
                    {
                        cnstatus = ShippingContainerStatus.Pick;
                    }
                    else
                        cnstatus = ShippingContainerStatus.PartPick;
                    // "Y" forces Pick even while quantities are still short, and that also makes
                    // the details below get closed.
                    if (Iscompel == "Y")
                    {
                        cnstatus = ShippingContainerStatus.Pick;
                    }
                    // The status record is found through ORDER_ID holding the container id, and
                    // only a record already in Pick state is taken. When there is none, nothing is
                    // updated, but the commit below still runs.
                    var cns = cnsrepo.GetByQuery(s => s.ORDER_ID == shippcontainer.SHIPPING_CONTAINER_ID && s.STATUS == ShippingContainerStatus.Pick).FirstOrDefault();
                    if (cns != null)
                    {
                        // When this is false, timestamps and container status are left alone, but
                        // a full pick still closes the details.
                        if (IsUpdateContainerStatus)
                        {
                        
                            if (cnstatus == ShippingContainerStatus.PartPick)
                            {
                          
                                cns.EXECUTE_B_DATE = DateTime.Now;
                                cns.EXECUTE_BY = lm.UserID;
                            }
                            else {
                        
                           
                                // Keeps an existing start time, and sets it to now only when it is
                                // missing or DateTime.MinValue.
                                cns.EXECUTE_B_DATE = (cns.EXECUTE_B_DATE.HasValue && cns.EXECUTE_B_DATE != DateTime.MinValue) ? cns.EXECUTE_B_DATE : DateTime.Now;
                                cns.EXECUTE_E_DATE = DateTime.Now;
                                cns.EXECUTE_BY = lm.UserID;
                            }
                            cns.UPDATED_DATE = DateTime.Now;
                            cns.UPDATED_BY = lm.UserID;
                            cnsrepo.Update(cns);
                       
                        
                            shippcontainer.UPDATED_DATE = DateTime.Now;
                            shippcontainer.UPDATED_BY = lm.UserID;
                            shippcontainer.STATUS = cnstatus;
                            cnrepo.Update(shippcontainer);
                        }
                        // Details are closed only for a full or forced pick, so a partial pick
                        // leaves them open for later calls.
                        if (cnstatus == ShippingContainerStatus.Pick)
                        {
                            foreach (var detail in cnlis)
                            {
                                detail.STOCKUP_STATUS_SC = CommonStatus.Closed;
                                detail.UPDATED_DATE = DateTime.Now;
                                detail.UPDATED_BY = lm.UserID;
                                cnsdrepo.Update(detail);
                            }
                    
                        }
                    }
                }
                // Commits every repository update made above as one unit, and runs even when
                // nothing matched.
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Builds one print row per physical case for the wave. It numbers the cases within each
        /// SKU and repeats the whole set printnum times.
        /// </summary>
        public List<PickWaveByCasePrintQueryDTO> GetPickWaveByCasePrintData(string waveId,
            int printnum=1, WHConfigQueryDTO wh = null)
        {
            // A row whose CASE_QTY equals this already stands for one case and is added as it is.
            int cs = 1;

            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            string usersessionid = UserContext.GetUserSessionID();

            UnityTool.GetUnityContainer(ref wh);

            List<PickWaveByCasePrintQueryDTO> result = new List<PickWaveByCasePrintQueryDTO>();
            try
            {
                List<string> locas = CommonMethod.GetAuthorizationLocs(userInfo, usersessionid, wh, false, null, null, null, null, AreaAuthFilterLevel.None, null);
                // Returns nothing when the user has no authorised locations, or when the first
                // entry is one of the NOT_RIGHT markers.
                if (locas == null || locas.Count < 1 || new string[] { "NOT_RIGHT_AREA", "NOT_RIGHT_ZONE", "NOT_RIGHT_LOC", }.Contains(locas.FirstOrDefault()))
                {
                    return result;
                }
                // Joining with "','" means that, inside enclosing quotes, locations A1 and B2 read
                // 'A1','B2'.
                string authlocs = string.Join("','", locas);

                // waveId goes through StringUtil.ReplaceSQLInject before it is formatted into the
                // WavelabelPrint query text chosen for this data context.
                string sql = string.Format(DBSql.GetSqlByDB(_unitofWork.DataContext, "WavelabelPrint"),
                   StringUtil.ReplaceSQLInject(waveId), authlocs);

                List<PickWaveByCasePrintQueryDTO> list = CommonMethod.GetDataObjectList<PickWaveByCasePrintQueryDTO>(_unitofWork.DataContext, sql);
                if (list == null || list.Count < 1)
                {
                    return result;
                }
                // Negative case quantities are dropped. A CASE_QTY of 0 is kept but adds no rows,
                // because the copy loop below runs zero times.
                List<PickWaveByCasePrintQueryDTO> newlist = list.Where(x => x.CASE_QTY >= 0).ToList();

                if (newlist == null || newlist.Count < 1) { return result; }
                List<string> skuids = newlist.Select(x => { return x.SKU_ID; }).Distinct().ToList();
                foreach (string id in skuids)
                {
                    List<PickWaveByCasePrintQueryDTO> iskulist = newlist.Where(x => x.SKU_ID == id).ToList();

                    // Case numbers restart at 1 for each SKU and carry on across that SKU's rows.
                    // Rows with CASE_QTY 1 and then 3 get numbers 1, then 2, 3 and 4.
                    int i = 1;
                    foreach (var item in iskulist)
                    {
                        if (item.CASE_QTY == cs) {
                            item.CASE_NUM = i;
                            result.Add(item);
                            i++;
                        }
                        else
                        {
                           for (int j = 0; j < item.CASE_QTY; j++)
                            {
                                // The JSON round trip makes a separate object for each case.
                                // Adding the same reference several times would leave every copy
                                // with the last CASE_NUM.
                                var cpitem = JsonConvert.DeserializeObject<PickWaveByCasePrintQueryDTO>(JsonConvert.JsonSerializer(item, false));
                                cpitem.CASE_NUM = i;
                                result.Add(cpitem);
                                i++;

                            }
                           
                        }
                    }

                }

                // Adds printnum minus one deep copies of every row. For example, printnum 3
                // triples the list.
                if (printnum > 1) 
                {
                    List<PickWaveByCasePrintQueryDTO> oldResult = new List<PickWaveByCasePrintQueryDTO>();
                    // Copies come from this snapshot, so rows added during the loop are not copied
                    // again.
                    oldResult.AddRange(result);
                    for (int i = 1; i < printnum; i++)
                    {
                        List<PickWaveByCasePrintQueryDTO> resultS = JsonConvert.DeserializeObject<List<PickWaveByCasePrintQueryDTO>>(JsonConvert.JsonSerializer(oldResult, false));
                        result.AddRange(resultS);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Sorting by TASK_NO and then CASE_NUM places the printnum copies of each case next to
            // each other.
            return result.OrderBy(x => x.TASK_NO).ThenBy(x => x.CASE_NUM).ToList(); ;
        }

        /// <summary>
        /// Uses this service's unity when none is passed. It initialises SkuPackService from the
        /// pick id and returns the pack at packLevel.
        /// </summary>
        public pack_detail GetPackDetail(string pickId, string packLevel, IWmsWorkContext unity2 = null)
        {
            if (unity2 == null)
            {
                unity2 = this.unity;
            }
            SkuPackService work = new SkuPackService(unity2);
            work.Init(pickId);
            return work.GetPack(packLevel);
        }

        /// <summary>
        /// Same lookup, but the pack is found by owner and SKU instead of by pick id.
        /// </summary>
        public pack_detail GetPackDetail(string ownerId, string skuId, string packLevel, IWmsWorkContext unity2 = null)
        {
            if (unity2 == null)
            {
                unity2 = this.unity;
            }
            SkuPackService work = new SkuPackService(unity2);
            work.SetData(ownerId, skuId);
            return work.GetPack(packLevel);
        }

        /// <summary>
        /// Always uses this service's own unity, and passes getDefaultPack through to GetPack.
        /// </summary>
        public pack_detail GetPackDetail(string ownerId, string skuId, string packLevel, bool getDefaultPack)
        {
            SkuPackService work = new SkuPackService(this.unity);
            work.SetData(ownerId, skuId);
            return work.GetPack(packLevel, getDefaultPack);
        }

        /// <summary>
        /// An empty or blank level list returns an empty list without creating SkuPackService.
        /// </summary>
        public List<PackDetailQueryDTO> GetPackDetails(string ownerId, string skuId, string searchPackLevels)
        {
            if (string.IsNullOrWhiteSpace(searchPackLevels))
            {
                return new List<PackDetailQueryDTO>();
            }
            // Levels are split on commas without trimming, so "CS, EA" yields " EA".
            List<string> packLevels = searchPackLevels.Split(',').ToList();
            SkuPackService work = new SkuPackService(this.unity);
            work.SetData(ownerId, skuId);
            // Maps the pack entities to DTOs, then GetUomName adds the unit names to them.
            var packs = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(work.GetPackDetails(packLevels));
            return work.GetUomName(packs);
        }


        /// <summary>
        /// For each listed quantity property, finds its pack counterpart and stores the quantity
        /// divided by packQty. QTY maps to PACK_QTY, and TOTAL_QTY maps to TOTAL_PACK_QTY.
        /// </summary>
        public void SetPackQty<T>(List<T> list, decimal packQty, List<string> eaQtyPropertyNames, IWmsWorkContext unity)
        {
            Dictionary<string, PropertyInfo> propertyInfos = new Dictionary<string, PropertyInfo>();

            Type type = typeof(T);
            foreach (var eaName in eaQtyPropertyNames)
            {
                var info = type.GetProperty(eaName);
                if (info == null)
                {
                    continue;
                }
                PropertyInfo packInfo = null;
                if (eaName.StartsWith("TOTAL_"))
                {
                    // Replace changes every "TOTAL_" in the name, not just the prefix.
                    packInfo = type.GetProperty(eaName.Replace("TOTAL_", "TOTAL_PACK_"));
                }
                else
                {
                    packInfo = type.GetProperty("PACK_" + eaName);
                }
                // Names with no matching source or pack property are skipped without error.
                if (packInfo == null)
                {
                    continue;
                }
                foreach (var item in list)
                {
                    decimal qty = 0;
                    // The value is parsed through its string form, so null or non-numeric values
                    // leave the pack property unchanged. A value of 24 with packQty 12 stores 2,
                    // and a packQty of 0 throws DivideByZeroException.
                    if (Decimal.TryParse(Convert.ToString(info.GetValue(item)), out qty))
                    {
                        packInfo.SetValue(item, qty / packQty);
                    }
                }

            }
        }
    }

    public partial class BaseInfoService
    {
        public List<WaveDetailQueryDTO> 
            GetShippingWaveAllDetails(IWmsWorkContext unity,List<string> waveIds) { 
            // Wraps the given unity in a new ShippingWaveService and returns its details for all
            // the listed waves.
            return ((IShippingWaveService)new ShippingWaveService(unity)).GetAllDetails(waveIds);
        }
    }
}
