using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Extension;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.QualityManage.QualityCheckService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        #region 热擦-->返工转仓    
        /// <summary>
        /// 默认次品区
        /// </summary>
        /// <param name="IS_DAMAGE_LOC"></param>
        /// <returns></returns>
        public List<object> DefaultDamageLocs(string IS_DAMAGE_LOC)
        {
            var result = new List<dynamic>();
            var searchParameters = new SearchParameters();


            if (IS_DAMAGE_LOC == "Y")
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC_USAGE_SC",
                    Method = QueryMethod.Equal,
                    Value = "DamageLoc",
                });
            }
            else
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC_USAGE_SC",
                    Method = QueryMethod.NotEqual,
                    Value = "DamageLoc",
                });
            }

            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STATUS",
                Method = QueryMethod.Equal,
                Value = "OK",
            });

            var db = _repo.GetByPage<location>(searchParameters).ToList();
            CheckLocations(db);
            var locs = db.Select(x => x.LOC).ToList();
            #region 货位可用量
            //查询出所有货位下的的库存
            var locationLst = GetLocationList(locs);

            #endregion
            // The dictionary stays null when none of the locations holds stock, so every location
            // then counts as empty.
            Dictionary<string, int> locLpnDics = null;
            if (locationLst != null && locationLst.Any())
            {
                // Each row of the stock view counts once, so a location's count is the number of
                // rows returned for it.
                locLpnDics = locationLst.GroupBy(x => x.LOC)
              .ToDictionary(x => x.Key, y => y.ToList().Count);
            }

            foreach (var item in db)
            {
                var locnums = 0;
                if (locLpnDics != null && locLpnDics.Keys.Contains(item.LOC))
                {
                    locnums = locLpnDics[item.LOC];
                }
                result.Add(new
                {
                    LOC = item.LOC,
                    USABLE_QTY = item.MAX_LPN_QTY != null ? locnums != 0 ? item.MAX_LPN_QTY - locnums : item.MAX_LPN_QTY : 0,
                    LOC_STATE = locnums == 0 ? "空" : "非空",
                    LOC_NUMS = locnums == 0 ? 0 : locnums,
                    PK = item.PK_LOGICAL_LOC
                });
            }

            // The result is ordered by the logical location key, not by free capacity.
            return result.OrderBy(x => x.PK).ToList();
        }

        /// <summary>
        /// 查询所有货位下的的库存
        /// </summary>
        /// <param name="Locs"></param>
        /// <returns></returns>
        public List<vinv_lot_loc_lpn_case> GetLocationList(List<string> Locs)
        {
            var vinv_lot_loc_lpn_cases = new List<vinv_lot_loc_lpn_case>();
            var spv = new SearchParameters();
            spv.QueryModel.Items.Add(new ConditionItem
            {
                Field = "LOC",
                Method = QueryMethod.in_array,
                Value = Locs.ToArray()
            });
            // Only rows with positive quantity count as occupying a location.
            spv.QueryModel.Items.Add(new ConditionItem
            {
                Field = "INV_QTY",
                Method = QueryMethod.Greaterthan,
                Value = 0
            });

            // A fixed sort order keeps the pages from overlapping or skipping rows between
            // requests.
            spv.PageInfo = new PageInfo()
            {
                CurrentPage = 1,
                PageSize = 1000,
                SortField = "LOC ASC"
            };

            while (true)
            {
                var result = _repo.GetByPage<vinv_lot_loc_lpn_case>(spv).ToList();
                if (result == null || !result.Any()) break;
                vinv_lot_loc_lpn_cases.AddRange(result);
                // The page size here must equal PageSize above; a short page is the only sign that
                // the last page was read.
                if (result.Count < 1000) break;
                spv.PageInfo.CurrentPage += 1;
            }

            return vinv_lot_loc_lpn_cases;
        }

        /// <summary>
        /// An empty location query is an error rather than an empty list.
        /// </summary>
        private void CheckLocations(List<location> locations)
        {
            if (locations == null || !locations.Any())
            {
                throw new BusinessException(C.R("未找到符合条件的货位!"));
            }
        }

#if CANNOT_COMPILE // never called; CopyReceiptInfo, CheckLocIsFull and ReceivingForLoc are written nowhere in the tree
        /// <summary>
        /// PDA3477 收货
        /// </summary>
        /// <param name="ReceiveingLoc"></param>
        /// <param name="LocRecevingDTOs"></param>
        public object DamageLocReceiveing(string ReceiveingLoc, List<string> LocRecevingDTOs)
        {
            var result = new List<object>();
            //检查数据
            CheckDatas(LocRecevingDTOs);
            // Duplicates are removed after the length check, so a code scanned twice is received
            // once.
            LocRecevingDTOs = LocRecevingDTOs.Distinct().ToList();
            var dt = DateTime.Now;
            // The vendor is the first character of the first scanned code. All codes in one call
            // are matched against the same receipt.
            var VENDOR_ID = LocRecevingDTOs.First().Substring(0, 1);
            //获取入库单
            var orders = _repo.GetByQuery<v_receipt_list>(x => x.RECEIPT_TYPE_SC == "ProReceipt" && x.EXPECTED_ARRIVAL_DATE != null && !String.IsNullOrEmpty(x.R_UDF3) && x.VENDOR_ID == VENDOR_ID && x.EXPECTED_ARRIVAL_DATE < dt);
            // R_UDF3 holds a date in text and must be later than now. Rows whose text does not
            // parse are dropped, so the receipt is only taken while now falls after the expected
            // arrival date and before that date.
            orders = orders.Where(x => DateTime.TryParse(x.R_UDF3, out DateTime parseDate) && DateTime.Parse(x.R_UDF3) > dt)
                           .OrderByDescending(x => x.CREATED_DATE)
                           .ToList();
            //优先取最新创建的非新建状态入库单,如果没有，则取最新创建的新建状态入库单
            var order = orders.FirstOrDefault(x => x.RECEIPT_STATUS_SC != ReceiptStatus.New);
            if (order == null)
            {
                order = orders.FirstOrDefault(x => x.RECEIPT_STATUS_SC == ReceiptStatus.New); ;
            }
            //检查入库单是否存在
            CheckExist(order, LocRecevingDTOs.First());

            string receiptId = order?.RECEIPT_ID;

            // A New receipt is copied first, and receiptId is passed by ref so the receiving below
            // can use the copy's id. A copy error is only logged, and receiving continues with
            // whatever receiptId then holds.
            if (order.RECEIPT_STATUS_SC == ReceiptStatus.New)
            {
                //生成预出库单副本
                var err = CopyReceiptInfo(order.RECEIPT_ID, LocRecevingDTOs.First().Substring(0, 6), ref receiptId);
                if (!string.IsNullOrEmpty(err))
                {
                    LogEx.LogInfo(err);
                }
            }

            foreach (var PACKAGE_CODE in LocRecevingDTOs)
            {
                string PACKAGE = PACKAGE_CODE.Trim();
                // Capacity is checked again before every code. On the first full result one "N"
                // entry is added and the loop stops, so later codes get no entry at all.
                if (CheckLocIsFull(ReceiveingLoc))
                {
                    result.Add(new
                    {
                        PACKAGE_CODE = PACKAGE,
                        STATUS = "N",
                        MESSAGE = C.R("货位" + ReceiveingLoc + "已经收满")
                    });
                    break;
                }
                else
                {
                    result.Add(ReceivingForLoc(receiptId, ReceiveingLoc, PACKAGE));
                }
            }

            // IS_FULL is read after receiving, so it reflects the location's state once the codes
            // just received are counted.
            return new
            {
                RESULT = result,
                IS_FULL = CheckLocIsFull(ReceiveingLoc) ? "Y" : "N"
            };
        }
#endif

        public void CheckDatas(List<string> LocRecevingDTOs)
        {
            // Codes are trimmed only for this length test. Every code must have at least 11
            // characters, or the whole call fails before anything is received.
            if (LocRecevingDTOs.Any(x => x.Trim().Length<11))
            {
                throw new BusinessException(C.R("包条码长度小于11"));
            }
        }


        public void CheckExist(v_receipt_list order, string PACKAGE_CODE)
        {
            if (order == null)
            {
                throw new BusinessException(C.R("包条码" + PACKAGE_CODE + "未查找到符合条件的入库单"));
            }
        }

        #endregion
        #region 新建库内移动单
        /// <summary>
        /// 生成库内移动单(合并路线)
        /// </summary>
        /// <param name="importList"></param>
        /// <returns></returns>
        private List<InvOtransferEditDTO> BatchGenerateInvOtransfer(List<InvOtransferDetailImportDTO> importList, int limitCount)
        {
            var invOtransfers = new List<InvOtransferEditDTO>();
            // Rows are grouped by ProcessOrder, so one transfer order never mixes processes.
            var groupDic = importList.GroupBy(c => c.ProcessOrder).ToDictionary(m => m.Key, n => n.ToList());
            foreach (var item in groupDic)
            {
                // A limit of zero or less means one order per group, sized by that group.
                var groupLimit = limitCount;
                if (groupLimit <= 0)
                {
                    groupLimit = item.Value.Count;
                }
                BatchProcess<InvOtransferDetailImportDTO> batchProcess = new BatchProcess<InvOtransferDetailImportDTO>(item.Value, groupLimit);
                while (!batchProcess.IsProcessEnd)
                {
                    var currentList = batchProcess.GetProcessData();
                    var invOtransfer = GenerateInvOtransfer(currentList, groupLimit);
                    invOtransfers.Add(invOtransfer);
                }
            }
            return invOtransfers;
        }

        /// <summary>
        /// 生成库内移动单(合并路线)
        /// </summary>
        /// <param name="importList"></param>
        /// <param name="limitCount"></param>
        /// <returns></returns>
        private InvOtransferEditDTO GenerateInvOtransfer(List<InvOtransferDetailImportDTO> importList, int limitCount)
        {
            var invOtransfer = new InvOtransferEditDTO()
            {
                //注册业务类型
                OTRANSFER_REASON_SC = "QualityDecision",
                //移动单状态
                OTRANSFER_STATUS_SC = CommonStatus.New.ToString(),
                //移动单订单来源
                ORDER_FROM_SC = "FromManual",
                //货主
                OWNER_ID = defaultOwnerId,
                TO_OWNER_ID = defaultOwnerId,
                //详情
                detailList = new List<InvOtransferDetailEditDTO>()
            };

            foreach (var d in importList)
            {
                // Production line, date and bale number form the key that failures and created
                // details are reported under.
                var lotAttr17 = d.ProductionLine + d.ProductionDate + d.BaleNo;
                var lpnId = FormatProductionDate(d);
                //获取指定的库存信息
                var inv = invs.First(c => c.LPN_ID == lpnId);
                //获取货品信息
                var skuInv = cacheOwnerInfo.GetSku(inv.OWNER_ID, inv.SKU_ID);

                // The target item comes from the default owner, not the stock's owner, in line
                // with the check in CheckFilterData.
                var toSku = cacheOwnerInfo.GetSku(defaultOwnerId, d.NewMaterialNo);

                DateTime produceDate = DateTime.Now;
                string[] timeArray = d.ProductionDate.Split('.');
                // ProductionDate is split on dots as day.month.year and rebuilt as year-month-day
                // with DorletixTime appended. At least three parts are needed, or indexing throws.
                var isParse = DateTime.TryParse(timeArray[2] + "-" + timeArray[1] + "-" + timeArray[0] + " " + d.DorletixTime, out produceDate);
                if(isParse) 
                    produceDate = Convert.ToDateTime(produceDate.ToString("yyyy-MM-dd HH:mm:ss"));

                var otransfDetail = new InvOtransferDetailEditDTO()
                {
                    SKU_ID = inv.SKU_ID,
                    SKU_NAME = skuInv.SKU_NAME,
                    SKU_OWNER_ID = skuInv.OWNER_ID,
                    //货主
                    OWNER_ID = defaultOwnerId,
                    //货品状态
                    OTRANSFER_STATUS_SC = CommonStatus.New,
                    //订单数量设置
                    OTRANSFER_QTY = inv.INV_QTY,
                    TO_OTRANSFER_QTY = inv.INV_QTY,
                    //已分配量
                    OTRANSFER_ALLOCATED_QTY = decimal.Zero,
                    //已确认量
                    OTRANSFER_CONFIRM_QTY = decimal.Zero,
                    //扫描属性
                    LOC = inv.LOC,
                    LOT = inv.LOT,
                    KEY_LOT = inv.KEY_LOT,
                    LPN_ID = inv.LPN_ID,
                    CASE_ID = inv.CASE_ID,
                    //目标批次表
                    TO_EXTERNAL_LOT = inv.EXTERNAL_LOT,
                    SKU_PROPERTY = inv.SKU_PROPERTY,
                    //属性
                    RECEIPT_ID = inv.RECEIPT_ID,
                    PRODUCE_DATE = inv.PRODUCE_DATE,
                    EXPIRE_DATE = inv.EXPIRE_DATE,
                    LOT_ATTR01 = inv.LOT_ATTR01,
                    LOT_ATTR02 = inv.LOT_ATTR02,
                    LOT_ATTR03 = inv.LOT_ATTR03,
                    LOT_ATTR04 = inv.LOT_ATTR04,
                    LOT_ATTR05 = inv.LOT_ATTR05,
                    LOT_ATTR06 = inv.LOT_ATTR06,
                    LOT_ATTR07 = inv.LOT_ATTR07,
                    LOT_ATTR08 = inv.LOT_ATTR08,
                    LOT_ATTR09 = inv.LOT_ATTR09,
                    LOT_ATTR10 = inv.LOT_ATTR10,
                    LOT_ATTR11 = inv.LOT_ATTR11,
                    LOT_ATTR12 = inv.LOT_ATTR12,
                    LOT_ATTR13 = inv.LOT_ATTR13,
                    LOT_ATTR14 = inv.LOT_ATTR14,
                    LOT_ATTR15 = inv.LOT_ATTR15,
                    TO_SKU_ID = d.NewMaterialNo,
                    TO_SKU_NAME = toSku?.SKU_NAME,
                    TO_OWNER_ID = defaultOwnerId,
                    TO_SKU_OWNER_ID = inv.SKU_OWNER_ID,
                    TO_LOT_ATTR01 = d.DorletixGrossWeight.HasValue ? d.DorletixGrossWeight.Value.ToString() : null,             // 毛重
                    TO_LOT_ATTR02 = d.ProcessOrder,                                                             // 工序
                    TO_LOT_ATTR03 = d.UsageDecision,                                                            // 使用决策
                    TO_LOT_ATTR04 = d.DorletixLOT_ATTR04,                                                        // 托盘号
                    TO_LOT_ATTR05 = d.DorletixLOT_ATTR05,                                                        // 生成时间
                    TO_LOT_ATTR06 = d.DorletixLOT_ATTR06,                                                        // 生成日期
                    TO_LOT_ATTR07 = d.DorletixLOT_ATTR07,                                                        // 物料描述
                    TO_LOT_ATTR08 = d.DorletixLOT_ATTR08,                                                        // 型号
                    TO_LOT_ATTR09 = d.Moisture.ToString(),                                                      // 水分
                    TO_LOT_ATTR10 = d.DorletixLOT_ATTR10,                                                        // 运输单位
                    TO_LOT_ATTR11 = d.DorletixLOT_ATTR11,                                                        // 包数
                    TO_LOT_ATTR12 = d.InvoiceWeight.ToString(),                                                 // 重量（发票）
                    TO_LOT_ATTR13 = d.LOT_ATTR13,                                                               // 台收货（原料使用）
                    TO_LOT_ATTR14 = d.LOT_ATTR14,                                                               // 工单（原料使用） 
                    TO_PRODUCE_DATE = produceDate,
                    TO_SKU_PROPERTY = "OK",
                    OTRD_UDF4 = d.MaterialNo
                };

                // The source item's pack decides the units below. The target pack is only
                // recorded.
                otransfDetail.PACK_ID = skuInv.PACK_ID;
                otransfDetail.TO_PACK_ID = toSku.PACK_ID;


                // The shared pack service is re-initialised for each row, so its EAPack and
                // GetPackByUom refer to this row's source pack.
                _skuPackService.Init(skuInv.PACK_ID);
                if (string.IsNullOrEmpty(otransfDetail.UOM_ID))
                {
                    var defaultEAPack = _skuPackService.EAPack;
                    if (defaultEAPack != null)
                    {
                        otransfDetail.UOM_ID = defaultEAPack.UOM_ID;
                        otransfDetail.EA_UOM_ID = defaultEAPack.UOM_ID;
                        otransfDetail.PACK_QTY = defaultEAPack.PACK_QTY;
                    }
                }
                else
                {
                    var pack = _skuPackService.GetPackByUom(otransfDetail.UOM_ID);
                    if (pack != null)
                    {
                        otransfDetail.UOM_ID = pack.UOM_ID;
                        otransfDetail.EA_UOM_ID = pack.UOM_ID;
                        otransfDetail.PACK_QTY = pack.PACK_QTY;
                    }
                }

                // When the stock quantity is zero, the target quantity is derived from the source
                // quantity and PACK_FACTOR, rounded to 6 places. Without a positive factor it
                // copies the source quantity.
                if (otransfDetail.TO_OTRANSFER_QTY.GetDecValue() == 0)
                {
                    if (otransfDetail.PACK_FACTOR.GetDecValue() > 0)
                    {
                        otransfDetail.TO_OTRANSFER_QTY = Math.Round(otransfDetail.OTRANSFER_QTY.GetDecValue() * otransfDetail.PACK_FACTOR.GetDecValue(), 6);
                    }
                    else
                    {
                        otransfDetail.TO_OTRANSFER_QTY = otransfDetail.OTRANSFER_QTY.GetDecValue();
                    }
                }

                // Each detail object maps to its import key so results can be traced back to rows.
                // The map is filled only when it exists.
                if (importDataIds != null && !importDataIds.ContainsKey(otransfDetail))
                {
                    importDataIds.Add(otransfDetail, lotAttr17);
                }

                invOtransfer.detailList.Add(otransfDetail);

            }

            return invOtransfer;
        }

        /// <summary>
        /// 检查过滤数据
        /// </summary>
        /// <param name="importList"></param>
        /// <param name="invs"></param>
        /// <param name="resSyncList"></param>
        /// <param name="defaultOwnerId"></param>
        /// <returns></returns>
        private List<InvOtransferDetailImportDTO> CheckFilterData(List<InvOtransferDetailImportDTO> importList, List<vinventory> invs, List<SyncResult> resSyncList, string defaultOwnerId)
        {
            var result = new List<InvOtransferDetailImportDTO>();
            // A failing row adds exactly one SyncResult with its key and is skipped. Only rows
            // passing every check are returned.
            foreach (var d in importList)
            {
                var lotAttr17 = d.ProductionLine + d.ProductionDate + d.BaleNo;
                var lpnId = FormatProductionDate(d);
                // Stock is matched by LPN_ID built from the row, the same rule
                // GenerateInvOtransfer uses.
                var inv = invs.FirstOrDefault(c => c.LPN_ID == lpnId);
                if (inv == null)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = "未匹配到库存记录" });
                    continue;
                }
                var toSkuInv = cacheOwnerInfo.GetSku(defaultOwnerId, d.NewMaterialNo);
                if (toSkuInv == null)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = "目标货品" + d.NewMaterialNo + "信息不存在" });
                    continue;
                }

                var skuInv = cacheOwnerInfo.GetSku(inv.OWNER_ID, inv.SKU_ID);
                if (skuInv == null)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = inv.SKU_ID + "货品信息不存在" });
                    continue;
                }
                DateTime produceDate = DateTime.Now;
                string[] timeArray = d.ProductionDate.Split('.');
                // The date is checked with the same rebuild used when generating, so rows that
                // reach generation always parse.
                var isParse = timeArray.Length >= 3 && DateTime.TryParse(timeArray[2] + "-" + timeArray[1] + "-" + timeArray[0] + " " + d.DorletixTime, out produceDate);
                if (!isParse)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = "生产日期格式错误" });
                    continue;
                }
                //检查来源货品包装
                _skuPackService.Init(skuInv.PACK_ID);
                if (!_skuPackService.HasPack)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = "货品" + skuInv.SKU_ID + "来源包装代码" + skuInv.PACK_ID + "不存在" });
                    continue;
                }
                //检查目标货品包装
                _skuPackService.Init(toSkuInv.PACK_ID);
                if (!_skuPackService.HasPack)
                {
                    resSyncList.Add(new SyncResult { DATA_ID = lotAttr17, ERROR_MSG = "货品" + toSkuInv.SKU_ID + "目标包装代码不存在" + toSkuInv.PACK_ID + "不存在" });
                    continue;
                }
                result.Add(d);
            }
            return result;
        }
        #endregion

    }
}
