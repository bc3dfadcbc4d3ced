/*
 * Splits one received quantity of a SKU across a receipt's open detail lines and turns each share
 * into receipt-detail-history rows. The rows can be cut into case-sized pieces, grouped onto LPN
 * ids, or both. GetProcessData is the entry point. It checks that open lines exist, queues case
 * ids and then LPN ids, and lets CalcReceivedQty and GenerateRecevingData share out the quantity.
 * GenerateRecevingData and SplitDetailsByPackQty pass the remaining amount down by ref and dequeue
 * ids from the shared queues, topping them up from the number generator when short.
 * CheckHalfBarrelReceiving validates receivedQty against the receiving UOM and may rescale it into
 * base units, which every later step then reads.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// 收货生成数据处理类
    /// </summary>
    public partial class DRADERAReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        /// <summary>
        /// Work context used to resolve the collaborators in the constructor and a
        /// NextNumGenService each time new ids are needed.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;        

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DRADERAReceivingGenerateDataProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            // Processor, receipt cache and pack service are resolved once and reused for every
            // detail processed by this instance.
            this.processor = unity.Resolve<ReceivingProcessor>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
        }
        private ReceivingProcessor processor;
        private CacheReceiptRelatedData relatedData;
        private CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// Supplies the LPN_ID, LOC and CASE_ID passed to GenerateRDH; when null, the ?. calls pass
        /// null for all three.
        /// </summary>
        private DTO.Other.InvKeyDTO receivingInvInfo = null;

        /// <summary>
        /// 本次收货数量
        /// </summary>
        private decimal receivedQty = 0;
        /// <summary>
        /// When true, rejected quantity counts as handled, so a detail is open only while
        /// EXPECTED_QTY &gt; RECEIVED_QTY + REJECTED_QTY.
        /// </summary>
        private bool isIncludeRejectedQty = false; //是否包含已拒收数量
        private ISkuPackService skuPackService;
        
        private bool isTransferLpn = false; //是否转LPN
        private bool isHalfBarrelReceiving = false;//是否按照半桶收货
        private bool isSpiltByCase = false; //是否按照整箱产生新Case
        
        /// <summary>
        /// UOM whose pack decides both the validation in CheckHalfBarrelReceiving and the
        /// UOM/PACK_QTY written onto each split detail.
        /// </summary>
        private string receivingUomId; //产品单位
        /// <summary>
        /// When above zero this replaces the pack-level "3" quantity everywhere a case size is
        /// needed.
        /// </summary>
        private decimal receivingCasePackQty = 0; //用户指定的箱包装数量
        
        /// <summary>
        /// Source of the RDH_UDF and lot-attribute values copied onto every generated row, and of
        /// PRE_LOT_NO in UpdatePreLotNO.
        /// </summary>
        private ProductReceivingDTO recevingData = null;//收货页面产品信息
        private sku receivingSku;

        /// <summary>
        /// 收货单
        /// </summary>
        public receipt Order
        {
            get
            {
                return relatedData?.GetOrder();
            }
        }

        /// <summary>
        /// 当前生成数据的产品
        /// </summary>
        public string SkuId
        {
            get
            {
                return receivingSku.SKU_ID;
            }
        }

        /// <summary>
        /// Ids are queued ahead of use and dequeued in order by GenerateRecevingData; both queues
        /// persist across calls on this instance.
        /// </summary>
        Queue<string> LpnIds;
        Queue<string> CaseIds;

        /// <summary>
        /// Holds the result of the last GetProcessData call, so Datas stays null until that has
        /// run.
        /// </summary>
        List<ReceiptDetailHistoryEditDTO> datas;
        /// <summary>
        /// 获取产出数据
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailHistoryEditDTO> Datas
        {
            get
            {
                return datas;
            }
        }

        /// <summary>
        /// 自动生成LPN
        /// </summary>
        private void AutoGenLpnIds()
        {
            if (isTransferLpn)
            {
                // Uses the pack of the single detail from GetDetail, not of each open detail.
                skuPackService.Init(relatedData.GetDetail().PACK_ID);
                //取得LPN级别的Pack
                decimal lpnPackQty = skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;

                if (lpnPackQty <= 0)
                {
                    throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), skuPackService.PackId, C.R("NO_LPN_LEVEL_PACK")));
                }

                //剩余数量
                decimal surplusQty = this.receivedQty % lpnPackQty;
                //生成LPN的数量
                decimal LpnQty = Math.Floor(this.receivedQty / lpnPackQty);

                if (surplusQty > 0)
                {
                    LpnQty += 1;
                }
                //如果需要整箱收货
                if (isSpiltByCase)
                {
                    decimal ucBoxQty = 0;
                    //如果页面输入了箱包装数量，则使用页面输入的箱包装数量
                    if (receivingCasePackQty > 0)
                    {
                        ucBoxQty = receivingCasePackQty;
                    }
                    else
                    {
                        ucBoxQty = skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0;
                    }
                    if (ucBoxQty <= 0)
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), skuPackService.PackId, C.R("NO_CASE_LEVEL_PACK")));
                    }

                    // Cases must fill an LPN exactly, e.g. LPN 120 with case 24 passes while LPN
                    // 100 with case 24 throws.
                    if (lpnPackQty % ucBoxQty > 0)
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), skuPackService.PackId, C.R("LPN_CASE_LEVEL_MULTIPLE_ERROR")));
                    }

                    decimal casePerLpn = lpnPackQty / ucBoxQty;

                    // Case-based count, e.g. 12 queued cases at 5 per LPN gives floor 2 remainder
                    // 2, so 3 LPNs; the larger of this and the quantity-based count is queued.
                    decimal casesurplusQty = this.CaseIds.Count % casePerLpn;
                    //生成LPN的数量
                    decimal caseQty = Math.Floor(this.CaseIds.Count / casePerLpn);

                    if (casesurplusQty > 0)
                    {
                        caseQty += 1;
                    }

                    LpnQty = Math.Max(caseQty, LpnQty);
                }
                // Convert.ToInt32 is safe here because LpnQty is already a whole number from
                // Math.Floor plus one.
                this.AddLpns(Convert.ToInt32(LpnQty));
            }
        }

        /// <summary>
        /// 自动生成Case
        /// </summary>
        private void AutoGenCaseIds()
        {
            //需要拆分成整箱收货
            if (isSpiltByCase)
            {
                //初始化Pack
                skuPackService.Init(relatedData.GetDetail().PACK_ID);
                //取得入库单明细的PACK
                decimal casePackQty = 0;

                //页面填写的箱包装数量
                if (receivingCasePackQty > 0)
                {
                    casePackQty = receivingCasePackQty;
                }
                else
                {
                    casePackQty = skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0;
                }

                if (casePackQty <= 0)
                {
                    throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), skuPackService.PackId, C.R("NO_CASE_LEVEL_PACK")));
                }
                //剩余数量
                decimal surplusQty = this.receivedQty % casePackQty;
                //生成Case的数量
                decimal caseQty = Math.Floor(this.receivedQty / casePackQty);

                if (surplusQty > 0)
                {
                    caseQty += 1;
                }
                //生成Case ID
                this.AddCaseIds(Convert.ToInt32(caseQty));
            }
        }



        /// <summary>
        /// 获取处理后的收货数据
        /// </summary>
        /// <returns></returns>
        public virtual List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {

            // Throws before any ids are generated when every detail is already fully received.
            CheckHasReceivingDetails();

            // Cases are generated first because AutoGenLpnIds reads CaseIds.Count when splitting
            // by case.
            this.AutoGenCaseIds();

            this.AutoGenLpnIds();

            Dictionary<receipt_detail, decimal> detailDic = CalcReceivedQty();

            // Restricts the later Extend call to receipt_detail_history RDH_UDF* names plus every
            // LotAttributeEditDTO property name.
            List<string> udfProps = typeof(receipt_detail_history).GetProperties().Where(w => w.Name.StartsWith("RDH_UDF")).Select(s => s.Name).ToList();
            List<string> lotAttrFields = typeof(LotAttributeEditDTO).GetProperties().Select(s => s.Name).ToList();
            udfProps.AddRange(lotAttrFields);

            var datas = detailDic.SelectMany(n =>
            {
                // The processor is re-pointed at the shared cache and re-initialised for each
                // split detail before its rows are generated.
                processor.SetRelatedData(relatedData);
                processor.Init(n.Key);
                // The fourth argument is always null; the inventory key values fall back to null
                // when receivingInvInfo is not set.
                var tempData = processor.GenerateRDH(n.Value, receivingInvInfo?.LPN_ID, receivingInvInfo?.LOC, null, receivingInvInfo?.CASE_ID);

                tempData.ForEach(f =>
                {
                    f.Extend(recevingData, includeFields: udfProps.ToArray());
                });

                return tempData;
            }).ToList();

            // Blank lot attributes are nulled after Extend so copied empty strings do not survive
            // into the stored data.
            ConvertAttrEmpty(datas);

            this.datas = datas;
            return datas;
        }

        /// <summary>
        /// 将批次相关的空字符串转换为null
        /// </summary>
        private void ConvertAttrEmpty<T>(List<T> datas)
        {
            // A null or empty list is left untouched.
            if (datas == null || !datas.Any())
                return;

            List<string> lotAttrFields = typeof(LotAttributeEditDTO).GetProperties().Select(s => s.Name).ToList();

            //所有可读取数据
            var readablePropertys = typeof(T).GetProperties().Where(w => w.CanRead && lotAttrFields.Contains(w.Name) && w.PropertyType == typeof(string)).ToList();

            foreach (var data in datas)
            {
                foreach (var pro in readablePropertys)
                {
                    var value = pro.GetValue(data);

                    // Whitespace-only values such as "  " become null; null values and non-blank
                    // strings are left as they are.
                    if (value != null && string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        pro.SetValue(data, null);
                    }
                }
            }
        }


        #region 收货数量计算

        /// <summary>
        /// 计算入库单明细收货数量
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // Keys are mapped copies of details, so several entries may describe the same receipt
            // line with different quantities.
            Dictionary<receipt_detail, decimal> received = new Dictionary<receipt_detail, decimal>();
            //入库单明细数量小于已收货数量的直接跳过
            List<receipt_detail> uncompltedDetails = GetDetails().Where(n => n.EXPECTED_QTY > (n.RECEIVED_QTY + (isIncludeRejectedQty ? n.REJECTED_QTY : 0))).ToList();

            //入库数量大于0，进入分解逻辑
            if (receivedQty > 0)
            {
                //未完成明细的PACK
                List<string> packIds = uncompltedDetails.Select(s => s.PACK_ID).Distinct().ToList();

                //初始化Pack
                skuPackService.Register2(packIds);

                // Leftover amount, reduced through ref by every generated entry.
                decimal surplusQty = receivedQty;

               
                var generateDataDic = GenerateRecevingData(uncompltedDetails, ref surplusQty);

                generateDataDic.ForEach(f => received.Add(f.Key, f.Value));

                //当前的入库单未完成的数量分配完成的情况下，还有剩余数量，即给已生成的明细中添加数量，
                //如果是最后一条添加数量后导致 未收货数量大于包装时则认为没问题,
                if (surplusQty > 0)
                {

                    var addData = WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(received.Last().Key);

                    addData.EXPECTED_QTY = surplusQty;
                    // Zeroing received and rejected makes the copy open for exactly the leftover,
                    // so the second pass always generates at least one entry.
                    addData.RECEIVED_QTY = addData.REJECTED_QTY = 0;   //多余数量生成的明细，保证必须生成一条数据

                    //再次尝试生成一条入库明细数据
                    GenerateRecevingData(new List<receipt_detail>() { addData }, ref surplusQty).ForEach(f => received.Add(f.Key, f.Value));

                }
            }

            //根据收货数量设置收货单位和包装数量
            received.ForEach(f =>
            {
                decimal tempQty = f.Value;

                skuPackService.Init(f.Key.PACK_ID);
                //判断收货数量是否小于当前产品的箱包装数量
                if (tempQty < skuPackService.GetPackByUom(receivingUomId).PACK_QTY)
                {
                    f.Key.UOM_ID = skuPackService.EAPack.UOM_ID;
                    f.Key.PACK_QTY = 1;
                }
                else
                {
                    f.Key.UOM_ID = receivingUomId;
                    f.Key.PACK_QTY = skuPackService.GetPackByUom(receivingUomId).PACK_QTY;
                }

            });

            return received;
        }

        /// <summary>
        /// 生成收货数据
        /// </summary>
        /// <param name="uncompltedDetails"></param>
        /// <returns></returns>
        private Dictionary<receipt_detail, decimal> GenerateRecevingData(List<receipt_detail> uncompltedDetails, ref decimal surplusQty)
        {
            // Entries are added in processing order, which the later LPN grouping by Skip/Take
            // relies on.
            Dictionary<receipt_detail, decimal> received = new Dictionary<receipt_detail, decimal>();

            foreach (var data in uncompltedDetails)
            {

                // Works on a mapped copy so the CASE_ID, LPN_ID and quantity changes never touch
                // the cached detail.
                receipt_detail receiving = WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(data);
                //入库单明细的Pack比例
                decimal packQty = 0;
                //集装最小的数量
                decimal topEAQty = 0;

                //初始化Pack
                skuPackService.Init(receiving.PACK_ID);

                //需要拆分成整箱收货
                if (isSpiltByCase)
                {
                    packQty = receivingCasePackQty > 0 ? receivingCasePackQty : (skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0);

                    if (packQty <= 0)
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), receiving.PACK_ID, C.R("NO_CASE_LEVEL_PACK")));
                    }
                    //取入库单明细剩余数量和收货数量相比，如果剩余数量比收货数量不大不进入if
                    topEAQty = CommonMethod.GetDecReduce(receiving.EXPECTED_QTY, receiving.RECEIVED_QTY ?? 0, isIncludeRejectedQty ? (receiving.REJECTED_QTY ?? 0) : 0);
                    //取得本次入库收货的数量，收货数量最大不超过箱包装数
                    decimal tempRecivingQty = Min(topEAQty, surplusQty, packQty);

                    if (tempRecivingQty <= 0)
                    {
                        continue;
                    }

                    // Continuing that example, 40 - 10 = 30 exceeds 24, so the piece is raised to
                    // a full case of 24 even though only 10 were open. Surplus then drops to 16
                    // and topEAQty to -14.
                    if (tempRecivingQty < packQty)
                    {
                        //如果输入的收货数量大于箱包装数量，则使用箱包装数量
                        if (surplusQty - tempRecivingQty > packQty)
                        {
                            tempRecivingQty = packQty;
                        }
                    }

                    surplusQty -= tempRecivingQty;
                    //收货数量/箱包装数量=产生的箱数量，收货数量 % 包装比例 =次箱
                    topEAQty -= tempRecivingQty;

                    received.Add(receiving, tempRecivingQty);

                    //入库单明细收货数量大于箱包装数量,产生新箱数量 
                    SplitDetailsByPackQty(received, WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(receiving), ref packQty, ref topEAQty, ref surplusQty);

                    //如果跨单明细，需要增加Case ID
                    if (received.Count > this.CaseIds.Count)
                    {
                        AddCaseIds(received.Count - this.CaseIds.Count);
                    }

                    // Dequeues a fresh case id for every entry collected so far in this call,
                    // including entries from earlier details.
                    received.ForEach(f => f.Key.CASE_ID = CaseIds.Dequeue());

                    //需要转LPN
                    if (isTransferLpn)
                    {
                        //取得LPN级别的Pack
                        decimal lpnPackQty = skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;

                        if (lpnPackQty <= 0)
                        {
                            throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), receiving.PACK_ID, C.R("NO_LPN_LEVEL_PACK")));
                        }

                        //LPN level PackQty / CASE level PackQty表示CASE level生成PackQty个箱，需要多少CASE组成一个LPN
                        decimal boxOfLPN = lpnPackQty / packQty;
                        for (int i = 0; true; i++)
                        {
                            //每boxOfLPN个Case 1个LPN
                            List<receipt_detail> detailsOfLPN = received.Keys.Skip(Convert.ToInt32(i * boxOfLPN)).Take(Convert.ToInt32(boxOfLPN)).ToList();

                            // The loop ends once Skip passes the last entry.
                            if (!detailsOfLPN.Any())
                            {
                                break;
                            }
                            // LPN ids are generated one at a time when the queue runs dry.
                            if (LpnIds.Count == 0)
                            {
                                AddLpns(1);
                            }
                            string lpnid = LpnIds.Dequeue();

                            detailsOfLPN.ForEach(f => { f.LPN_ID = lpnid; });
                        }

                    }
                }
                //整个入库单明细转LPN收货
                else if (isTransferLpn)
                {
                    //取得LPN级别的Pack
                    decimal lpnPackQty = skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;

                    if (lpnPackQty <= 0)
                    {
                        throw new BusinessException(string.Format("{0}[{1}]{2}", C.R("PACK_ID"), receiving.PACK_ID, C.R("NO_LPN_LEVEL_PACK")));
                    }
                    //入库单明细剩余数量
                    topEAQty = CommonMethod.GetDecReduce(receiving.EXPECTED_QTY, receiving.RECEIVED_QTY ?? 0, isIncludeRejectedQty ? (receiving.REJECTED_QTY ?? 0) : 0);

                    //取得本次入库收货的数量，收货数量最大不超过箱包装数
                    decimal tempRecivingQty = Min(topEAQty, surplusQty, lpnPackQty);

                    if (tempRecivingQty <= 0)
                    {
                        //本次入库的数量等于0的数据不产生明细，不需要继续进入
                        continue;
                    }


                    surplusQty -= tempRecivingQty;

                    topEAQty -= tempRecivingQty;

                    received.Add(receiving, tempRecivingQty);

                    //入库单明细收货数量大于箱包装数量,产生新箱数量 
                    SplitDetailsByPackQty(received, WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(receiving), ref lpnPackQty, ref topEAQty, ref surplusQty);

                    //如果跨单明细，需要增加LPN ID
                    if (received.Count > this.LpnIds.Count)
                    {
                        AddLpns(received.Count - this.LpnIds.Count);
                    }

                    // Each entry collected so far in this call receives its own dequeued LPN id.
                    received.ForEach(f => f.Key.LPN_ID = LpnIds.Dequeue());
                }
                //单件收货，不产生Case
                else
                {
                    //取入库单明细剩余数量和收货数量相比，如果剩余数量比收货数量不大不进入if
                    topEAQty = CommonMethod.GetDecReduce(receiving.EXPECTED_QTY, receiving.RECEIVED_QTY ?? 0, isIncludeRejectedQty ? (receiving.REJECTED_QTY ?? 0) : 0);
                    //取得本次入库收货的数量，收货数量最大不超过箱包装数
                    decimal tempRecivingQty = Min(topEAQty, surplusQty);

                    if (tempRecivingQty <= 0)
                    {
                        //本次入库的数量等于0的数据不产生明细，不需要继续进入
                        continue;
                    }

                    surplusQty -= tempRecivingQty;

                    topEAQty -= tempRecivingQty;

                    received.Add(receiving, tempRecivingQty);

                }

                // Stops as soon as everything is allocated, leaving later details out of the
                // result.
                if (surplusQty == 0)
                {
                    break;
                }

            }


            return received;
        }

        /// <summary>
        /// 根据收货数量与指定的Pack数量，将入库明细按大于指定的Pack数量产生新明细
        /// </summary>
        /// <param name="received"></param>
        /// <param name="data"></param>
        /// <param name="packQty"></param>
        /// <param name="detailSurplusQty"></param>
        /// <param name="surplusQty"></param>
        private void SplitDetailsByPackQty(Dictionary<receipt_detail, decimal> received, receipt_detail data, ref decimal packQty, ref decimal detailSurplusQty, ref decimal surplusQty)
        {
            // Recursion ends when the detail has no open quantity left or nothing remains to
            // allocate.
            if (detailSurplusQty <= 0 || surplusQty == 0)
            {
                return;
            }

            // Each step adds one piece no larger than a pack; packQty is passed by ref but never
            // changed.
            decimal tempRecivingQty = Min(detailSurplusQty, surplusQty, packQty);

            received.Add(data, tempRecivingQty);
            detailSurplusQty -= tempRecivingQty;
            surplusQty -= tempRecivingQty;

            // Recurses with a fresh copy so every dictionary key is a distinct object.
            SplitDetailsByPackQty(received, WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(data), ref packQty, ref detailSurplusQty, ref surplusQty);
        }

        /// <summary>
        /// 多个数取最小值
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private decimal Min(params decimal[] param)
        {
            // No arguments yields 0 and a single argument returns itself.
            if (param.Length == 0)
            {
                return 0;
            }

            if (param.Length == 1)
            {
                return param.First();
            }

            // Folds the first two values and recurses on the shorter list, e.g. Min(10, 40, 24)
            // becomes Min(10, 24), which returns 10.
            var min = Math.Min(param[0], param[1]);
            var temp = param.Skip(2).ToList();
            temp.Insert(0, min);
            if (temp.Count > 1)
            {
                return Min(temp.ToArray());
            }
            else
            {
                return min;
            }

        }

        #endregion

        /// <summary>
        /// Overridable source of the receipt details; by default it reads the cached receipt.
        /// </summary>
        protected virtual List<receipt_detail> GetDetails()
        {
            return relatedData.GetDetails();
        }
        protected void CheckHasReceivingDetails()
        {
            //入库单明细数量小于已收货数量的直接跳过
            if (GetDetails().Where(n => n.EXPECTED_QTY > (n.RECEIVED_QTY + (isIncludeRejectedQty ? n.REJECTED_QTY : 0))).ToList().Count == 0)
            {
                throw new BusinessException(C.R("没有可收货明细"));
            }
        }

        public void CheckHalfBarrelReceiving()
        {

            //初始化Pack
            skuPackService.Init(relatedData.GetDetail().PACK_ID);
            //产品当前收货uom的Pack
            var uomPack = skuPackService.GetPackByUom(receivingUomId);

            // The receiving UOM must map to a pack with a positive quantity before any quantity
            // check.
            if (uomPack == null || uomPack.PACK_QTY <= 0)
            {
                throw new BusinessException(C.R("UOM_NOT_MATCH_NOW_RECEIVING_PACK"));
            }
            //取得入库单明细的PACK
            decimal casePackQty = receivingCasePackQty > 0 ? receivingCasePackQty : (skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0);

            if (isHalfBarrelReceiving)
            {
                // In half-barrel mode the quantity may not exceed one case, and the check is
                // skipped when no case size is known.
                if (casePackQty > 0 && receivedQty > casePackQty)
                {
                    throw new BusinessException(C.R("HALF_BARREL_RECEIVING_QTY_NOT_GREATERTHAN_PACK_CASE_QTY"));
                }
            }
            else
            {
                //如果当前uom的包装为箱
                if (uomPack.PACK_LEVEL == "1")
                {
                    //判断收货数量是否为整箱
                    if (casePackQty > 0 && receivedQty % casePackQty > 0)
                    {
                        throw new BusinessException(C.R("RECEIVING_QTY_IS_NOT_CASE_PACK_MULTIPLE"));
                    }
                }
                else
                {
                    //判断输入的数量是否为整数
                    if (receivedQty != Convert.ToInt32(receivedQty))
                    {
                        throw new BusinessException(C.R("RECEIVING_QTY_IS_NOT_INT"));
                    }

                    // Converts the entered count into base units, e.g. 3 of a UOM with pack 12
                    // becomes 36, for the splitting steps that read receivedQty afterwards.
                    receivedQty *= uomPack?.PACK_QTY ?? 0;
                }
            }

        }

        /// <summary>
        /// 更新上次的批号
        /// </summary>
        public void UpdatePreLotNO()
        {
            // Copies the page's PRE_LOT_NO into the cached receipt's R_UDF1 field.
            relatedData.GetUdf().R_UDF1 = recevingData.PRE_LOT_NO;
        }

        /// <summary>
        /// Single-id overload used as the ForEach callback in AddLpns(int).
        /// </summary>
        private void AddLpns(string data)
        {
            LpnIds.Enqueue(data);
        }

        /// <summary>
        /// Single-id overload used as the ForEach callback in AddCaseIds(int).
        /// </summary>
        private void AddCaseIds(string data)
        {
            CaseIds.Enqueue(data);
        }

        /// <summary>
        /// Queues count new LPN ids from the warehouse's LPN_ID number sequence.
        /// </summary>
        private void AddLpns(int count)
        {
            if (count <= 0) return;
            // Ids are enqueued in the order returned, so later Dequeue calls hand them out in that
            // order.
            unity.Resolve<NextNumGenService>().GenNextNumStr("LPN_ID", count, unity, CommonMethod.GetWh(unity)).ForEach(AddLpns);
        }

        /// <summary>
        /// Queues count new case ids from the warehouse's CASE_ID number sequence.
        /// </summary>
        private void AddCaseIds(int count)
        {
            if (count <= 0) return;
            // A zero or negative count returns before the number generator is resolved.
            unity.Resolve<NextNumGenService>().GenNextNumStr("CASE_ID", count, unity, CommonMethod.GetWh(unity)).ForEach(AddCaseIds);
        }
    }
}
