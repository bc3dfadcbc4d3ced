using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.LogConfig;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility.Excel;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Configration.DTO.Query;
using SCM.LogProxy;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.CustomsDeclaration.Common;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.ModelItemConfig;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Owner;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Owner;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonProcess;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration.SpecialReview;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.SerialNoReview;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.ShuttlePutaway;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Review;
using SCM.WMS7.Service.Outbound.ShippingOrde;
using SCM.WMS7.Service.Outbound.ShippingOrder;
using SCM.WMS7.Service.Owner;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.SKU.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SCM.WMS7.Service.Common.ApplicationService.AppService;
using Quantum.Framework.Core.Bll;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 套包服务类
    /// </summary>
    public class AlreLiaService : AppServiceBase
    {
        /// <summary>
        /// The repo. 资源库
        /// </summary>
        private CrudRepositoryBase repo = null;

        /// <summary>
        /// 封箱箱号
        /// </summary>
        private List<string> sealCartonNos = null;

        /// <summary>
        /// 组装拆分单明细唯一号
        /// </summary>
        private string assemblyDetailUniqueNumber = null;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">EF上下文</param>
        /// <param name="unitOfWork">unitOfWork</param>
        /// <param name="unitOfWorkWrap">unitOfWorkWrap</param>
        public AlreLiaService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The repository is resolved once and shared by every method of this instance.
            repo = this.Unity.Resolve<CrudRepositoryBase>();
        }


        #region 单据生成扩展

        #region 收货使用的方法
#if CANNOT_COMPILE // never called; ReceivingGenerateDataAndPreProcess (an empty placeholder) has no Init/SetProcess/SetDetailFilter/SetSkuInfo/SetLotAttributeInfo anywhere in the tree
        /// <summary>
        /// 通过货号收货
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">货号</param>
        /// <param name="lot">批属性</param>
        /// <param name="lpnId">LPN号</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="options">收货相关属性</param>
        /// <param name="serialNo">序列号</param>
        /// <param name="sku">货品信息对象</param>
        /// <param name="skuUdf">货品自定义属性对象</param>
        /// <param name="detailFilter">ASN明细过滤条件</param>
        public List<string> ReceivingBySku(string receiptId, string skuId, LotAttributeEditDTO lot, string lpnId, decimal receivedQty, ReceiptOptions options, string serialNo, SkuQueryDTO1 sku, UDFSettingDTO skuUdf, QueryModel detailFilter)
        {
            ReceiptReceivingAppService receiver = this.Unity.Resolve<ReceiptReceivingAppService>();
            // The receiver's own processor is taken and set back explicitly so that
            // generate.SetProcess below receives the same instance the receiver runs with.
            ReceivingProcessor process = receiver.GetReceivingProcessor();//系统处理
            receiver.SetReceivingProcessor(process);
            //扩展
            ReceivingGenerateDataAndPreProcess generate = this.Unity.Resolve<ReceivingGenerateDataAndPreProcess>();
            RDHResultProcess rdh = this.Unity.Resolve<RDHResultProcess>();
            generate.Init(receiptId, skuId, receivedQty, null, new InvKeyDTO(null, null, lpnId, null));
            generate.SetProcess(process);
            generate.SetDetailFilter(detailFilter);
            generate.SetSkuInfo(sku, skuUdf);

            //设置扩展
            receiver.SetGenerateProcess(generate);
            // The same object serves as the generate step and the pre-receiving step.
            receiver.SetPreReceivingProcess(generate);
            receiver.SetAdditionalProcess(rdh);

            LotAttributeInfo lotAttr = null;
            if (lot != null)
            {
                // A lot is wrapped with OnlyPartLot set. Without a lot, null is passed and no lot
                // attributes are set.
                lotAttr = new LotAttributeInfo()
                {
                    OnlyPartLot = true,
                    Lot = lot
                };
            }

            //设置解析数据
            generate.SetLotAttributeInfo(lotAttr);

            //收货
            receiver.ManualReceiving(receiptId, skuId, lotAttr, options, new List<string>() { serialNo });
            //返回
            return rdh.Data.Select(a => a.GUID).ToList();
        }
#endif

        /// <summary>
        /// 获取货品已收数量
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">货号</param>
        public object GetSkuReceivedQtyInfo(string receiptId, string skuId)
        {
            // Cancelled and closed lines are left out of the totals.
            int[] completedStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // The filter fixes one receipt, so grouping by receipt yields at most one row. With no
            // lines it yields none, and the totals below fall back to 0.
            var list = repo.GetQueryableByQuery<receipt_detail>(n => !completedStatus.Contains(n.RECEIPT_STATUS_SC) && n.RECEIPT_ID == receiptId && n.SKU_ID == skuId).GroupBy(n => n.RECEIPT_ID).Select(n => new
            {
                RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY),
                EXPECTED_QTY = n.Sum(m => m.EXPECTED_QTY),
                REJECTED_QTY = n.Sum(m => m.REJECTED_QTY)
            }).FirstOrDefault();
            //累计到货数量
            decimal arrivedQty = GetArrivedQty(receiptId, skuId);
            return new
            {
                EXPECTED_QTY = list?.EXPECTED_QTY ?? 0m,
                RECEIVED_QTY = list?.RECEIVED_QTY ?? 0m,
                REJECTED_QTY = list?.REJECTED_QTY ?? 0m,
                ARRIVED_QTY = arrivedQty
            };
        }

        /// <summary>
        /// 计算到货登记数量
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">货号</param>
        private decimal GetArrivedQty(string receiptId, string skuId)
        {
            string arrivalMode = ArrivalMode.RegistArrival.OrdinalCode();
            // Only rows in registered-arrival mode count. A null sum becomes 0.
            return this.repo.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId && x.ARRIVAL_MODE == arrivalMode).Sum(x => x.ARRIVED_QTY) ?? 0;
        }
        #endregion

        #region 套包收货使用的方法
        /// <summary>
        /// 获取Sku最近一次组装套包时录入的相关信息
        /// </summary>
        /// <param name="skuId">货号</param>
        /// <param name="externalLot">外部批次</param>
        /// <returns></returns>
        public object GetLatestReceivingBomInfos(string skuId, string externalLot)
        {
            // Takes the most recently updated row whose LPN_DUDF9 and LPN_DUDF10 match the SKU and
            // external lot.
            var lastest = this.repo.GetQueryableByQuery<lpn_detail>(n => n.LPN_DUDF9 == skuId && n.LPN_DUDF10 == externalLot).OrderByDescending(n => n.UPDATED_DATE).Select(n => new
            {
                n.CASE_ID,
                n.LPN_DUDF8
            }).FirstOrDefault();

            string caseId = lastest?.CASE_ID;
            // Null is returned when no such row exists or it has no CASE_ID.
            if (lastest == null || string.IsNullOrEmpty(caseId))
            {
                return null;
            }
            IQueryable<lpn_detail> query = this.repo.GetQueryableByQuery<lpn_detail>(n => n.CASE_ID == caseId).AsNoTracking();

            // When the latest row has an LPN_DUDF8 value, only rows of the case sharing it are
            // returned.
            if (!string.IsNullOrEmpty(lastest.LPN_DUDF8))
            {
                query = query.Where(n => n.LPN_DUDF8 == lastest.LPN_DUDF8);
            }
            // The latest row itself matches both filters, so the list holds at least that row
            // before First() is called.
            var bomlist = query.ToList();
            return new
            {
                CaseId = caseId,
                skuId = bomlist.First().LPN_DUDF9,
                bomDetails = bomlist.Select(n =>
                {
                    var udf = new UDFSettingDTO();
                    udf.Extend(n, string.Empty, false, "LPN_D");
                    return new ReceivingBomDetailRequestDTO()
                    {
                        SkuId = n.SKU_ID,
                        Udf = udf
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// 通过货号收货
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">货号</param>
        /// <param name="lot">批属性</param>
        /// <param name="lpnId">LPN号</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="options">收货相关属性</param>
        /// <param name="bomDetails"></param>
        /// <param name="caseId">套包Id</param>
        public List<string> ReceivingBomBySku(string receiptId, string skuId, LotAttributeEditDTO lot, string lpnId, decimal receivedQty, ReceiptOptions options, List<ReceivingBomDetailRequestDTO> bomDetails, string caseId)
        {
            ReceiptReceivingAppService receiver = this.Unity.Resolve<ReceiptReceivingAppService>();
            DefaultReceivingGenerateDataProcess generate = this.Unity.Resolve<DefaultReceivingGenerateDataProcess>();
            ReceivingBomPreAndAdditionalProcess bom = this.Unity.Resolve<ReceivingBomPreAndAdditionalProcess>();
            //扩展
            generate.Init(receiptId, skuId, receivedQty, null, new InvKeyDTO(null, null, lpnId, null));
            // Rejected quantity is included when generating data for this receipt.
            generate.IncludeRejectedQty();
            // The same object serves as the pre-receiving step and the additional step, so its
            // Data holds what both stages produced.
            bom.Init(skuId, lot, receivedQty, bomDetails, caseId);

            //设置扩展
            receiver.SetGenerateProcess(generate);
            receiver.SetPreReceivingProcess(bom);
            receiver.SetAdditionalProcess(bom);

            LotAttributeInfo lotAttr = null;
            if (lot != null)
            {
                lotAttr = new LotAttributeInfo()
                {
                    OnlyPartLot = true,
                    Lot = lot
                };
            }
            //加锁
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("套包收货", lot?.EXTERNAL_LOT))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                //判断是否需要加锁
                if (!string.IsNullOrEmpty(lot?.EXTERNAL_LOT))
                {
                    qlockmgr.Lock();
                }
                //收货
                receiver.ManualReceiving(receiptId, skuId, lotAttr, options);
            }
            //返回
            return bom.Data.Select(a => a.GUID).ToList();
        }

        #endregion

        #region 获取最近的署名件 - SealPackingReceiving
        /// <summary>
        /// 获取最近的署名件
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<AttachmentQueryDTO> SealPackingSearchAttachment(string shippingOrderId, List<string> skuIds = null)
        {
            ShippingOrderRelatedData shippingRelatedData = this.Unity.Resolve<ShippingOrderRelatedData>();
            CacheParterData partAppService = this.Unity.Resolve<CacheParterData>();
            shippingRelatedData.Register(shippingOrderId);
            shipping_trade_partner partInfo = shippingRelatedData.GetParter();
            // Null is returned when the order's partner has no customer record.
            customer customer = partAppService.GetCustomer(partInfo.CUSTOMER_ID);
            if (customer == null)
            {
                return null;
            }
            IQueryable<v_shipping_pick_list> pickDetailQuery = repo.GetQueryableByQuery<v_shipping_pick_list>(a => a.SHIPPING_ORDER_ID == shippingOrderId);
            // A null skuIds means all SKUs of the order. An empty list matches none.
            if (skuIds != null)
            {
                pickDetailQuery = pickDetailQuery.Where(a => skuIds.Contains(a.SKU_ID));
            }
            List<v_shipping_pick_list> pickDetails = pickDetailQuery.ToList();
            // Owner id is taken from the first pick line and is null when there are none.
            string ownerId = pickDetails.FirstOrDefault()?.OWNER_ID;
            List<string> pickSkuIds = pickDetails.Select(s => s.SKU_ID).Distinct().ToList();
            // Vendor alias 1 values are used as product line names in the lookup below.
            List<string> vendorAlias1 = this.repo.GetQueryableByQuery<sku_alias>(s => s.OWNER_ID == ownerId && pickSkuIds.Contains(s.SKU_ID)).Select(s => s.VENDOR_ALIAS1).Distinct().ToList();
            List<ProductLineQueryDTO> productLines = this.GetProductLines(customer, vendorAlias1);
            //判断当前客户的产品系列是否是是署名件，如果不存在返回null.
            if (!IsCanAttachment(productLines, customer))
            {
                return null;
            }
            // Attachments whose UDF1 is "拒收图片" are left out.
            return CommonMethod.GetAttatchmentDataList(pickDetails.Select(s => CommonMethod.GetAttachMentControl(s, Unity)).ToList())
                .Where(w => w.UDF1 != "拒收图片").ToList();
        }

        private bool IsCanAttachment(List<ProductLineQueryDTO> productLines, customer customer)
        {
            return productLines.Any(a => a.PRODUCT_LINE_UDF6 == "是") || !string.IsNullOrWhiteSpace(customer.CUSTOMER_UDF5);
        }


        private List<ProductLineQueryDTO> GetProductLines(customer customer, List<string> vendorAlias1)
        {
            // The search is sized by the number of aliases and filtered to this customer's name. A
            // null reply becomes an empty list.
            return SCMConfigrationClinet.GetInstance().SearchProductLine(CommonMethod.BuildSearchParameters(vendorAlias1.Count,
                    new ConditionItem() { Field = "PRODUCT_LINE_NAME", Method = QueryMethod.In, Value = vendorAlias1 },
                    new ConditionItem() { Field = "PRODUCT_LINE_UDF4", Method = QueryMethod.Equal, Value = customer.CUSTOMER_NAME })
                ) ?? new List<ProductLineQueryDTO>();
        }
        #endregion

        #region 集中派区
        public void Converge(string orderId, string convergeLoc, string transportModeGid, string transportMode)
        {
            ConvergeProcess process = this.Unity.Resolve<ConvergeProcess>();
            // NoWait makes a second converge on the same order fail rather than queue.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("Converge", orderId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                process.Init(orderId, convergeLoc, transportModeGid, transportMode);
                process.Execute();
                // The commit happens inside the lock so the change is saved before the order is
                // released.
                this.Commit();
            }
        }
        #endregion

        #region 发指令TMS
        public object GetCartonNosByShippingOrderId(List<string> shippingOrderIds)
        {
            var service = this.Unity.Resolve<ShippingPackingServiceNew>();
            return shippingOrderIds.Select(x => new
            {
                ShippingOrderId = x,
                CartonNos = service.GetCartonNosByShippingOrderId(x)
            }).ToList();
        }

        /// <summary>
        /// 获取箱单箱数
        /// </summary>
        public object GetShippingPackingCartonCount(string shippingOrderId)
        {
            // The packing id comes from the packing order list first, then from the packing detail
            // rows.
            string packingId = repo.Get<shipping_packing_order_list>(x => x.SHIPPING_ORDER_ID == shippingOrderId)?.SHIPPING_PACKING_ID;
            if (string.IsNullOrEmpty(packingId))
            {
                packingId = repo.Get<shipping_packing_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId)?.SHIPPING_PACKING_ID;
            }
            return new
            {
                ShippingPackingId = packingId,
                CartonCount = repo.GetQueryableByQuery<shipping_packing_detail>(x => x.SHIPPING_PACKING_ID == packingId).Count()
            };
        }

        public List<string> GetShippingOrderIdsByCartonNo(string cartonNo)
        {
            // Carton-to-order links are looked up in the packing detail list first. The packing
            // detail table is used only when that finds none.
            List<string> orderIds = repo.GetQueryableByQuery<shipping_packing_detail_list>(x => x.CARTON_NO == cartonNo && !string.IsNullOrEmpty(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            if (!orderIds.Any())
            {
                orderIds = repo.GetQueryableByQuery<shipping_packing_detail>(x => x.CARTON_NO == cartonNo && !string.IsNullOrEmpty(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            }
            if (!orderIds.Any())
            {
                return orderIds;
            }
            // Only orders whose status is still below PartShipped are returned, so orders that are
            // shipped or partly shipped are left out.
            return repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && x.ORDER_STATUS_SC < OrderStatus.PartShipped).Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 获取箱单信息
        /// </summary>
        public object GetCartonInfo(string cartonNo)
        {
            string packingId = repo.Get<shipping_packing_detail>(x => x.CARTON_NO == cartonNo)?.SHIPPING_PACKING_ID;
            List<string> orderIds = GetShippingOrderIdsByCartonNo(cartonNo);
            return new
            {
                Packing = repo.GetByID<shipping_packing>(packingId),
                PackingDetails = repo.GetByQuery<shipping_packing_detail>(x => x.SHIPPING_PACKING_ID == packingId),
                ShippingOrders = repo.GetByQuery<v_shipping_list>(x => orderIds.Contains(x.SHIPPING_ORDER_ID))
            };
        }

#if CANNOT_COMPILE // never called (AlreLiaService is used nowhere); it runs ShippingProcess.Execute, left out
        public void Shipping(List<SCM.WMS7.DTO.CustomsDeclaration.AlreLia.ShippingDTO> shippings, string trailerNumber)
        {
            List<string> orderIds = shippings.Select(x => x.OrderId).ToList();
            ShippingProcess process = this.Unity.Resolve<ShippingProcess>();
            // One lock manager is re-initialised for each order id. The process runs only after
            // the loop has called Lock for every order, each with NoWait.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("Shipping", lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var orderId in orderIds)
                {
                    // Init switches the manager to this order's key before Lock.
                    qlockmgr.Init(orderId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
                    qlockmgr.Lock();
                }
                process.Init(shippings, trailerNumber);
                process.Execute();
            }
        }
#endif
        #endregion

        #region 发货发指令tms
        public void ShippingQtyToTms(string orderId)
        {
            ShippingDataToTmsProcess process = this.Unity.Resolve<ShippingDataToTmsProcess>();
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("Shipping", orderId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                process.Init(orderId);
                process.Execute();
            }
        }
        #endregion

        #region 设置出库订单署名件提示
        public void SetAttachmentPrompt(string orderId)
        {
            //更新已拣货的拣货明细
            Dictionary<string, List<string>> pickIdGroups = this.repo.GetByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == orderId && string.IsNullOrEmpty(x.PICK_UDF1))
                                                                    .GroupBy(n => CommonMethod.GetAttachMentControl(n, Unity))
                                                                    .ToDictionary(x => x.Key, x => x.Select(n => n.PICK_ID).ToList());
            if (!pickIdGroups.Any())
            {
                return;
            }
            //获取有非拒收图片附件的拣货明细
            List<ConditionItem> conditionItem = new List<ConditionItem>()
            {
                new ConditionItem() {Field = "UDF1",Method = QueryMethod.NotEqual,Value = "拒收图片"}
            };
            // RELATED_KEY of each attachment that is not a rejection photo is matched against the
            // attachment-control keys used to group the picks.
            List<string> rejectPickIds = CommonMethod.GetAttatchmentDataList(pickIdGroups.Keys.ToList(), null, conditionItem).Select(x => x.RELATED_KEY).Distinct().ToList();

            List<string> pick1Ids = new List<string>();
            List<string> pick2Ids = new List<string>();
            foreach (var pickIds in pickIdGroups)
            {
                // Picks whose key already has a non-rejection attachment get PICK_UDF1 "N". All
                // the others get "Y", so the prompt shows only where such an attachment is still
                // absent.
                if (rejectPickIds.Contains(pickIds.Key))
                {
                    pick1Ids.AddRange(pickIds.Value);
                }
                else
                {
                    pick2Ids.AddRange(pickIds.Value);
                }
            }
            if (pick1Ids.Any())
            {
                this.SetAttachmentPrompt(pick1Ids, "N");
            }
            if (pick2Ids.Any())
            {
                this.SetAttachmentPrompt(pick2Ids, "Y");
            }
            // Both batch updates are saved by this one commit.
            UnitOfWorkWrap.Commit();
        }

        private void SetAttachmentPrompt(List<string> pickIds, string isPrompt = "Y")
        {
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "PICK_ID",
                Method = QueryMethod.In,
                Value = pickIds
            });
            // All listed picks are updated in one batch, matched by PICK_ID.
            this.UnitOfWorkWrap.BatchUpdate<shipping_pick_detail>(queryModel, x => new shipping_pick_detail()
            {
                PICK_UDF1 = isPrompt
            });
        }
        #endregion



        #region 修改收货明细库位
        /// <summary>
        /// 修改ASN库位
        /// </summary>
        /// <param name="modifyInfo"></param>
        public void ModifyReceiptDetailLoc(ModifyDataInfo modifyInfo)
        {
            this.UnitOfWorkWrap.ProhibitCommit();
            IEnumerable<decimal> lineIds = modifyInfo.ModifyDetailInfos.Select(s => s.LINE_ID);
            List<receipt_detail> receiptDetailList = repo.GetByQuery<receipt_detail>(r => r.RECEIPT_ID == modifyInfo.ORDER_ID && lineIds.Contains(r.LINE_ID));
            foreach (var detail in receiptDetailList)
            {
                ModifyDetailInfo loc = modifyInfo.ModifyDetailInfos.First(f => f.LINE_ID == detail.LINE_ID);
                detail.LOC = loc.LOC;
            }
            // UDF22 is set to "Y" only when no other line of the receipt still has an empty LOC.
            // Lines in this request count as located whatever LOC they were given.
            if (!repo.GetQueryableByQuery<receipt_detail>(r => r.RECEIPT_ID == modifyInfo.ORDER_ID && !lineIds.Contains(r.LINE_ID) && string.IsNullOrEmpty(r.LOC)).Any())
            {
                IReceiptProcessService receiptProcessService = this.Unity.Resolve<IReceiptProcessService>();
                receiptProcessService.Init(modifyInfo.ORDER_ID);
                receiptProcessService.UpdateUdf(new UDFSettingDTO() { UDF22 = "Y" });
            }
            this.Commit();
        }
        #endregion

        #region 对ASN进行拒收
        public void ReceiptDetailDecline(string receiptId, string skuId, List<ReceiptDetailDeclineDTO> declines, QueryModel filter = null, ReceiptDeclineOptions options = null)
        {
            // This sums arrivals of every arrival mode, unlike GetArrivedQty, which counts only
            // registered arrivals.
            decimal? arrivedQty = repo.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId).Sum(x => x.ARRIVED_QTY);
            decimal? doneQty = repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId).Sum(x => x.RECEIVED_QTY + x.REJECTED_QTY);
            decimal declineQty = declines.Sum(x => x.Qty ?? 0);
            // The declines are checked together against arrived minus received and rejected. For
            // example, 10 arrived and 7 already done allow at most 3 across all entries in
            // declines.
            if (declineQty > (arrivedQty - doneQty))
            {
                throw new BusinessException(C.R("拒收数量不能大于可拒收数量"));
            }
            this.Unity.Resolve<BaseInfoService>().ReceiptDetailDecline(receiptId, skuId, declines, filter, options);
        }
        #endregion


        #region 更新收货单明细
        /// <summary>
        /// 更新收货单明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="serialGuids"></param>

        public void UpdatePutawayDetailAndSerialDetailTag(string receiptId, List<decimal> lineIds, List<string> serialGuids)
        {

            // Serial history is matched by GUID alone, whatever the receipt.
            List<receipt_serial_detail_history> receipt_serial_detail_historys = repo.GetByQuery<receipt_serial_detail_history>(p => serialGuids.Contains(p.SERIAL_GUID));
            List<putaway_detail> putawayDetails = repo.GetByQuery<putaway_detail>(a => a.RECEIPT_ID == receiptId && lineIds.Contains(a.LINE_ID));
            // Rows are loaded before commits are held back. ResetCommit comes before Commit so
            // that the commit actually saves.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var detail in putawayDetails)
            {
                detail.PAD_UDF2 = "Y";
                repo.Update(detail);
            }
            foreach (var detailHistory in receipt_serial_detail_historys)
            {
                detailHistory.IS_EDI_SYNC_FLG = "Y";
                repo.Update(detailHistory);
            }
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        #endregion
        #region 更新出库单明细
        /// <summary>
        /// 更新出库单明细
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="serialGuids"></param>
        public void UpdateShippingPickAndSerialDetailTag(List<string> pickIds, List<string> serialGuids)
        {
            List<shipping_serial_detail_history> shipping_serial_detail_historys = repo.GetByQuery<shipping_serial_detail_history>(p => serialGuids.Contains(p.SERIAL_GUID));
            List<shipping_pick_detail> shipping_pick_details = repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID));
            // Rows are loaded first, then commits are held back while they are flagged, and
            // released before the single Commit.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var detail in shipping_pick_details)
            {
                detail.PICK_UDF1 = "Y";
                repo.Update(detail);
            }
            foreach (var detailHistory in shipping_serial_detail_historys)
            {
                detailHistory.IS_EDI_SYNC_FLG = "Y";
                repo.Update(detailHistory);
            }
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }
        #endregion

        #region 手工装箱
        public void ManualPacking(OutReviewManualPackingRequestDTO manualPacking, string skuId, ShippingOrderReviewOptions options, ILoadDataProvide dataProvide, UDFSettingDTO shippingOrderDetailUdf)
        {
            ShippingOrderReviewAppService service = this.Unity.Resolve<ShippingOrderReviewAppService>();
            ManualPackingAdditionalProcess process = this.Unity.Resolve<ManualPackingAdditionalProcess>();
            process.Init(manualPacking, skuId, shippingOrderDetailUdf);
            service.SetPreProcess(process);
            // A null review quantity is passed as 0.
            service.ManualPacking(manualPacking.OrderIdInfo, manualPacking.CartonNo, skuId, manualPacking.ReviewQty.GetValueOrDefault(), options, dataProvide, manualPacking.CartonType, manualPacking.SerialNos);
        }

        /// <summary>
        /// 封箱箱号
        /// </summary>
        public List<string> SealCartonNos => sealCartonNos;

        /// <summary>
        /// 整件装箱
        /// </summary>
        /// <param name="manualPacking"></param>
        /// <param name="skuId"></param>
        /// <param name="options"></param>
        /// <param name="dataProvide"></param>
        /// <param name="shippingOrderDetailUdf"></param>
        public void WholeCaseManualPacking(OutReviewManualPackingRequestDTO manualPacking, string skuId, ShippingOrderReviewOptions options, ILoadDataProvide dataProvide, UDFSettingDTO shippingOrderDetailUdf)
        {
            AlreLiaShippingOrderAppService service = this.Unity.Resolve<AlreLiaShippingOrderAppService>();
            ManualPackingAdditionalProcess process = this.Unity.Resolve<ManualPackingAdditionalProcess>();
            process.Init(manualPacking, skuId, shippingOrderDetailUdf);
            // The scanned order's data, loaded from its id as ShippingOrderReviewAppService.ScanOrderId loads it.
            dataProvide ??= this.Unity.Resolve<ILoadDataProvideManager>().GetProvide(manualPacking.OrderIdInfo.OrderId);
            // Here the process runs as the additional step, unlike ManualPacking, which uses it as
            // the pre-step.
            service.SetAdditionalProcess(process);
            service.WholeCaseManualPacking(manualPacking.OrderIdInfo.ShippingOrderId, manualPacking.OrderIdInfo.ShippingPackingId, manualPacking.CartonNo, skuId, manualPacking.ReviewQty.GetValueOrDefault(), options, dataProvide, manualPacking.CartonType, manualPacking.SerialNo);
            // Seal carton numbers are exposed through SealCartonNos after the call. They stay null
            // until this method has run on the instance.
            this.sealCartonNos = service.SealCartonNos;
        }
        #endregion

        #region 复核-同步oms箱已复核箱数
        public List<SyncResult> XySyncPackToOms(List<string> packids)
        {
            //在装箱单箱表里面列出批量复核的装箱单
            var plist = repo.GetByQuery<pack_detail>(p => packids.Contains(p.PACK_ID) && p.PACK_LEVEL == "4");
            // There is one result per synced pack row, with no pack id in it. Its order and count
            // follow plist, not packids.
            List<SyncResult> res = new List<SyncResult>();
            OMSAPIServiceProxy proxy = new OMSAPIServiceProxy(UserContext.GetLoginUser().TTID);
            //循环执行同步oms方法
            foreach (var item in plist)
            {
                try
                {
                    proxy.Call<object, object>("SCMOMSService/AlreliaUpdateOrderUpReportQty", new
                    {
                        PackId = item.PACK_ID,
                        CheckedQty = item.PACK_QTY
                    });
                    res.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception a)
                {
                    // A failed call resets pending work and the loop continues with the next pack.
                    UnitOfWorkWrap.Reset();
                    res.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = a.Message
                    });
                }
            }
            return res;
        }
        #endregion

        #region QS
        public decimal QSCreateReceiptSerialDetails(string receiptId, string specs, string externalLot, List<ReceiptSerialDetailEditDTO> details)
        {
            // The lock name "QSCreateSerialDetail" is shared with QSCancelReceiving and
            // QSClearSerialNo, so these three serialize per receipt.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("QSCreateSerialDetail", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                QSCreateSerialDetailProcess process = this.Unity.Resolve<QSCreateSerialDetailProcess>();
                process.Init(receiptId, specs, externalLot, details);
                process.Execute();
                this.Commit();
                // LineId is read from the process after commit.
                return process.LineId;
            }
        }

        public void QSUpdateReceiptDetail(ReceiptDetailEditDTO detail)
        {
            QSUpdateReceiptDetailProcess process = this.Unity.Resolve<QSUpdateReceiptDetailProcess>();
            process.Init(detail);
            process.Execute();
            this.Commit();
        }

        /// <summary>
        /// ASN-修改/反向更新批次属性
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="externalLot"></param>
        /// <param name="lotAttribute"></param>
        public void QSUpdateReceiptDetails(string receiptId, string skuId, string externalLot, LotAttributeEditDTO lotAttribute)
        {

            // Only lines of this SKU and external lot with an empty LOT_ATTR18 are updated. When
            // none match, nothing is changed.
            List<decimal> detailLineIds = this.repo.GetQueryableByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId
            && n.EXTERNAL_LOT == externalLot && (string.IsNullOrEmpty(n.LOT_ATTR18)))?.Select(n => n.LINE_ID)?.ToList();

            if (detailLineIds == null || !detailLineIds.Any())
            {
                return;
            }

            var detailLots = this.repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == receiptId && detailLineIds.Contains(n.LINE_ID));

            detailLots.ForEach(n => n.Extend(lotAttribute));

            var serialDetails = repo.GetByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == receiptId && detailLineIds.Contains((decimal)n.RECEIPT_LINE_ID));

            serialDetails?.ForEach(n => n.Extend(lotAttribute));


            this.Commit();

        }


#if CANNOT_COMPILE // never called; QSReceivingProcess.Execute (the receiving flow) is written nowhere in the tree
        public void QSReceiving(string receiptId)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("QSReceiving", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                QSReceivingProcess process = this.Unity.Resolve<QSReceivingProcess>();
                process.Init(receiptId);
                process.Execute();
            }
        }
#endif

        public void QSCancelReceiving(string receiptId, decimal lineId)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("QSCreateSerialDetail", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                ReceiptReceivingAppService service = Unity.Resolve<ReceiptReceivingAppService>();
                //判断是否有序列号，如果有需要撤销序列号
                if (this.repo.GetQueryableByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_LINE_ID == lineId).Any())
                {
                    QSCancelReceivingAdditionalProcess process = Unity.Resolve<QSCancelReceivingAdditionalProcess>();
                    process.Init(receiptId, lineId);
                    service.SetAdditionalProcess(process);
                }
                service.CancelReceving(receiptId, new List<decimal>() { lineId }, null);
            }
        }

        public void QSClearSerialNo(string receiptId, decimal lineId)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("QSCreateSerialDetail", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                QSClearSerialNoProcess process = this.Unity.Resolve<QSClearSerialNoProcess>();
                process.Init(receiptId, lineId);
                // A line already received cannot be cleared. When no detail is found, the check
                // passes and the process runs.
                if (process.ReceiptDetail?.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    throw new BusinessException("已收货,不允许清空");
                }
                process.Exceute();
                UnitOfWorkWrap.Commit();
            }
        }
        #endregion



        #region 出库订单头档更新UDF3,UDF4
        /// <summary>
        /// 出库订单头档更新UDF3--UDF4
        /// </summary>
        /// <param name="udfSetting">自定义属性</param>
        /// <param name="orderId">出库订单号</param>
        public void UpdateShippingOrderUdf(UDFSettingDTO udfSetting, string orderId)
        {
            // The id may be either the internal or the external order id.
            List<string> orderIds = this.repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId || n.EXTERNAL_ORDER_ID == orderId).Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (StringHelper.IsEmpty(orderIds))
            {
                throw new BusinessException(C.R("出库订单") + ":【" + orderId + "】" + C.R("不存在或已删除"));
            }
            // An id matching more than one order is refused rather than updating one of them
            // arbitrarily.
            if (orderIds.Count > 1)
            {
                throw new BusinessException(C.R("订单号") + ":【" + orderId + "】" + C.R("查询到多条出库单") + "!");
            }
            var shippingOrder = this.repo.GetByID<shipping_udf>(orderIds.FirstOrDefault());
            // Only the "SO_" prefixed fields of the UDF row are taken from udfSetting.
            shippingOrder.Extend(udfSetting, "SO_");
            this.Commit();
        }
        #endregion

        #region 同步收货历史档附件信息
        public void SyncReceiptDetailHistoryAttchment(string guid)
        {
            // One sync runs per history GUID. A concurrent one for the same GUID does not wait.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("ReceiptDetailHistoryAttchment", guid, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                ReceiptDetailHistoryAttchmentProcess process = this.Unity.Resolve<ReceiptDetailHistoryAttchmentProcess>();
                process.Init(guid);
                process.Exceute();
            }
        }
        #endregion

        #region 到货采集
        /// <summary>
        /// 到货采集
        /// </summary>
        /// <param name="receiptid">ASN</param>
        /// <param name="lineid">明细行</param>
        /// <param name="arrivalqty">到货数量</param>
        public void ArrivalGather(string receiptid, decimal lineid, decimal arrivalqty)
        {
            try
            {
                ArrivalGatherProcess process = Unity.Resolve<ArrivalGatherProcess>();
                // The lock key joins receipt and line, e.g. "R1-3".
                using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("Arrival", receiptid + "-" + lineid, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                    qlockmgr.Lock();
                    // Commit is held back so the process cannot save partially. Only the Commit
                    // below saves.
                    this.UnitOfWorkWrap.ProhibitCommit();
                    process.Init(receiptid, lineid, arrivalqty);
                    process.Exceute();
                    Commit();
                }
            }
            catch (Exception ex)
            {
                // The error is logged with receipt and line, then rethrown unchanged.
                LogExExt.LogFullException($"{receiptid}-{lineid}到货采集:", ex);
                throw;
            }
        }
        public List<SyncResult> CancelArrivalGather(string receiptid, List<decimal> lineids)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // One process instance is re-initialised for each line.
            CancelArrivalGatherProcess process = Unity.Resolve<CancelArrivalGatherProcess>();
            foreach (decimal lineid in lineids)
            {
                try
                {
                    // The lock key is receipt and line, e.g. "R1-3", so only one line is locked at
                    // a time.
                    using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("CancelArrivalGather", receiptid + "-" + lineid, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                        qlockmgr.Lock();
                        this.UnitOfWorkWrap.ProhibitCommit();
                        process.Init(receiptid, lineid);
                        process.Exceute();
                        Commit();
                        syncResults.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Reset discards the failed line's pending changes so they are not saved by
                    // the next line's commit.
                    UnitOfWorkWrap.Reset();
                    syncResults.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // There is one result per line id, in input order.
            return syncResults;
        }
        #endregion

        #region 取消复核
#if CANNOT_COMPILE // never called; SerialNoCancelReviewProcessor (an empty placeholder) has no Init/Exceute anywhere in the tree
        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="shippingPackingId"></param>
        /// <param name="shippingOrderId"></param>
        public void CancleReview(string shippingPackingId, string shippingOrderId)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("装箱单取消复核装箱", shippingPackingId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                ReviewService reviewService = Unity.Resolve<ReviewService>();
                // Serial review is cancelled before the packing review, both under the packing
                // lock.
                SerialNoCancelReviewProcessor process = this.Unity.Resolve<SerialNoCancelReviewProcessor>();
                process.Init(shippingOrderId);
                process.Exceute();
                reviewService.CancleReview(shippingPackingId, shippingOrderId);
            }
        }
#endif
        #endregion

        #region 执行盘点

        public void ExecInvCount(InvCountExecSerialDTO dto)
        {
            // The lock is keyed by task and scanned SKU, so different SKUs of one task can be
            // counted at once.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager(
                "任务盘点",
                dto.InvCountTaskId,
                skuId: dto.ScanData.SKU_ID,
                lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                //加锁开始
                qlockmgr.Lock();

                var invCountLotAttr = CommonMethod.InvCountMapData(dto.ScanData);

                //执行额外逻辑
                ExecuteInvCountSerialAdditionalProcess additional = this.Unity.Resolve<ExecuteInvCountSerialAdditionalProcess>();
                additional.Init(dto);

                //执行盘点
                this.Unity.Resolve<BaseInfoService>().ExecInvCount(dto.InvCountId, dto.InvCountDetailType, dto.Loc, dto.CountQty, invCountLotAttr, dto.InvCountTaskId, additional);
            }
        }

#if CANNOT_COMPILE // never called; InvInfoService.CloseInvCountTaskDetails is written nowhere (nothing shows what closing a count task's lines sets)
        public void CloseTask(string invCountId, string taskId, string invCountDetailType)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager(
                "任务盘点",
                taskId,
                lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                //加锁开始
                qlockmgr.Lock();

                //关闭额外逻辑
                InvCountSerialProcess process = this.Unity.Resolve<InvCountSerialProcess>();

                //关闭任务
                InvInfoService service = this.Unity.Resolve<InvInfoService>();
                // Commit is held back so closing the task details and the serial close are saved
                // together by the Commit below.
                this.UnitOfWorkWrap.ProhibitCommit();
                service.CloseInvCountTaskDetails(invCountId, taskId, invCountDetailType);

                // The serial close runs after the task details are closed.
                process.CloseTask(invCountId, taskId, invCountDetailType);

                this.Commit();
            }
        }
#endif
        #endregion

        #region 组套创建收货单明细

        /// <summary>
        /// 组套创建收货单明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="detailParameters"></param>
        public void AssmblysCreateRecetiptDetail(string receiptId, List<AssemblyGenerateReceiptDetail> detailParameters)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("AssmblysCreateRecetiptDetail", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                AssemblyGenerateReceiptDetailProcess process = Unity.Resolve<AssemblyGenerateReceiptDetailProcess>();
                AssemblyGenerateReceiptDetailSerialProcess serial = Unity.Resolve<AssemblyGenerateReceiptDetailSerialProcess>();
                AssmblysCreateRecetiptDetailAdditionalProcess addparas = Unity.Resolve<AssmblysCreateRecetiptDetailAdditionalProcess>();
                IReceiptProcessService processService = Unity.Resolve<IReceiptProcessService>();
                CacheReceiptRelatedData receiptrelatedData = Unity.Resolve<CacheReceiptRelatedData>();
                receiptrelatedData.Register(receiptId);
                process.Init(receiptId, detailParameters);
                // The cache is handed to the processor so it reads receipt data registered above
                // rather than loading it again.
                processService.SetRelatedData(receiptrelatedData);//主要是设置缓存设置在处理器中
                processService.Init(receiptId);
                //仅组装创建收货单明细
                processService.CreateDetail(process.GetProcessData());
                // The new lines are appended to the cached details so that later steps reading the
                // cache see them alongside the existing ones.
                List<receipt_detail> rds = receiptrelatedData.GetDetails();
                rds.AddRange(processService.Details);

                receiptrelatedData.SetDetail(rds, processService.DetailLots, processService.DetailUdfs);


                // Serial rows are built against the lot rows created by CreateDetail, so this must
                // follow it.
                serial.Init(receiptId, detailParameters, processService.DetailLots);
                List<ReceiptSerialDetailEditDTO> receiptSerialDetail = serial.GetProcessData();
                // Serial details are created only when the serial process returned any.
                if (!StringHelper.IsEmpty(receiptSerialDetail))
                {
                    processService.CreateSerialDetail(receiptSerialDetail);
                }
                addparas.Init(receiptId, detailParameters);
                addparas.Exceute();
                Commit();
            }
        }

        /// <summary>
        /// 组套创建收货单明细并收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="loc"></param>
        /// <param name="detailParameters"></param>
        public void AssmblysCreateRecetiptDetailWithReceving(string receiptId, string loc, List<AssemblyGenerateReceiptDetail> detailParameters)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("AssmblysCreateRecetiptDetailWithReceving", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                IReceiptProcessService processService = Unity.Resolve<IReceiptProcessService>();
                AssemblyGenerateReceiptDetailProcess process = Unity.Resolve<AssemblyGenerateReceiptDetailProcess>();
                DefaultReceivingGenerateDataProcess receivingProcess = Unity.Resolve<DefaultReceivingGenerateDataProcess>();
                AssmblysCreateRecetiptDetailAdditionalProcess addparas = Unity.Resolve<AssmblysCreateRecetiptDetailAdditionalProcess>();
                SerialServiceNew serialService = Unity.Resolve<SerialServiceNew>();
                AssemblyGenerateReceiptDetailSerialProcess serial = Unity.Resolve<AssemblyGenerateReceiptDetailSerialProcess>();
                ReceivingProcessor receivingDetailProcess = Unity.Resolve<ReceivingProcessor>();
                CacheReceiptRelatedData receiptrelatedData = Unity.Resolve<CacheReceiptRelatedData>();
                receiptrelatedData.Register(receiptId);

                // Here the cache is set before process.Init. Either way it is in place before
                // processService.Init and CreateDetail.
                processService.SetRelatedData(receiptrelatedData);//主要是设置缓存设置在处理器中
                process.Init(receiptId, detailParameters);
                processService.Init(receiptId);
                //仅组装创建收货单明细
                processService.CreateDetail(process.GetProcessData());
                serial.Init(receiptId, detailParameters, processService.DetailLots);
                List<ReceiptSerialDetailEditDTO> receiptSerialDetail = serial.GetProcessData();
                if (!StringHelper.IsEmpty(receiptSerialDetail))
                {
                    processService.CreateSerialDetail(receiptSerialDetail);
                }

                List<receipt_detail> rds = receiptrelatedData.GetDetails();
                rds.AddRange(processService.Details);

                receiptrelatedData.SetDetail(rds, processService.DetailLots, processService.DetailUdfs);
                //收货明细历史档处理
                List<decimal> lineIds = processService.Details.Select(s => s.LINE_ID).ToList();
                InvKeyDTO invKey = null;
                if (!string.IsNullOrEmpty(loc))
                {
                    invKey = new InvKeyDTO(null, loc, null, null);
                }
                // The quantity to receive is the total expected quantity of the lines just
                // created, with null counted as 0. For example, lines expecting 2 and 3 are
                // received as 5.
                receivingProcess.Init(receiptId, null, processService.Details.Sum(s => s.EXPECTED_QTY.GetValueOrDefault()), null, invKey);
                // Receiving is limited to the lines created in this call, not the whole receipt.
                receivingProcess.SetLineIds(lineIds);
                List<ReceiptDetailHistoryEditDTO> receiptDetailHistorys = receivingProcess.GetProcessData();
                //判断是否生成ASN明细历史档
                CheckHasRdhs(receiptDetailHistorys);
                receivingDetailProcess.InitProcess(null);
                receivingDetailProcess.SetProcessData(receiptDetailHistorys);
                receivingDetailProcess.Exceute(receiptId);
                addparas.Init(receiptId, detailParameters);
                addparas.Exceute();
                // Serial details are built from the rows the receiving processor produced, so they
                // exist only after Exceute above.
                List<SerialDetail> serialDetails = serial.GenerateSerialDetails(receivingDetailProcess.Data);
                if (serialDetails.Any())
                {
                    //目前只处理收货生成序列号，退货需要单独处理 序列号
                    serialService.SetProcessData(serialDetails);
                    serialService.Receiving();
                }
                // A single commit saves the details, serials, history, additional data and serial
                // receiving together.
                Commit();
            }
        }
        #endregion

        #region 组套相关
        /// <summary>
        /// 根据条件查询组装单库位信息
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="skipSetting"></param>
        public object SearchSuggestLocByAssembly(List<string> orderIds, GoSkipSetting skipSetting)
        {
            // Only assembly orders still in New status supply pick locations.
            var pickDetails = SearchPickDetails(orderIds);
            if (!pickDetails.Any())
            {
                return null;
            }
            var locs = SearchPickDetailLoc(pickDetails.Select(a => a.LOC).Distinct().ToList());
            if (!locs.Any())
            {
                return null;
            }
            // Locations are sorted by PK_LOGICAL_LOC, then LOC, and grouped by LOC. GroupBy keeps
            // the order of first occurrence, so each location appears once, at its sorted
            // position.
            List<DetailInfo> result = locs.OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(n => n.LOC).GroupBy(a => a.LOC).Select(n => new DetailInfo() { LOC = n.Key }).ToList();
            int skipIndex = new GoSkipProcessor<DetailInfo>().CalcSkipIndex(result, skipSetting);
            // A skip index outside the list gives null rather than an exception.
            if (skipIndex >= 0 && skipIndex < result.Count)
            {
                return new
                {
                    LOC = result[skipIndex].LOC,
                    LOC_GROUP = locs.First(a => a.LOC == result[skipIndex].LOC).LOC_GROUP
                };
            }
            else
            {
                return null;
            }
        }

        public void ReviewScanSkuValidate(OutReviewOrderIdInfo orderIdInfo, string skuId)
        {
            CacheShippingOrderRelatedData shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            CacheOwnerInfo cacheOwnerInfo = this.Unity.Resolve<CacheOwnerInfo>();

            shippingRelatedData.Register(orderIdInfo.ShippingOrderId);

            CheckShippingSerialHistoryExist(shippingRelatedData, cacheOwnerInfo, skuId);
        }
        #endregion

        #region 组套相关
        /// <summary>
        /// 检查配货序列号集合是否在出库单缓存序列号历史档中
        /// </summary>
        /// <param name="shippingRelatedData"></param>
        /// <param name="cacheOwnerInfo"></param>
        /// <param name="skuId"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckShippingSerialHistoryExist(CacheShippingOrderRelatedData shippingRelatedData, CacheOwnerInfo cacheOwnerInfo, string skuId)
        {
            // Without a registered order, nothing is checked.
            if (shippingRelatedData.GetOrder() == null)
            {
                return;
            }
            string ownerId = shippingRelatedData.GetOrder().OWNER_ID;
            sku_rule rule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            // Only SKUs whose rule has IS_SERIAL "Y" are checked. A missing rule skips the check.
            if ("Y" != rule?.IS_SERIAL)
            {
                return;
            }
            // Review is refused until at least one serial history row exists for this order and
            // SKU.
            if (!repo.GetQueryableByQuery<shipping_serial_detail_history>(w => w.SHIPPING_ORDER_ID == shippingRelatedData.OrderId && w.SKU_ID == skuId).Any())
            {
                throw new BusinessException("该出库单[" + shippingRelatedData.OrderId + "],货品:[" + skuId + "] 还未采集序列号！");
            }
        }

        /// <summary>
        /// 查询出库单明细
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        private List<assembly_pick_detail> SearchPickDetails(List<string> orderIds)
        {
            IAssemblyService service = Unity.Resolve<IAssemblyService>();
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem() { Field = "ASSEMBLY_ID", Method = QueryMethod.In, Value = orderIds });
            queryModel.Items.Add(new ConditionItem() { Field = "ASSEMBLY_STATUS", Method = QueryMethod.Equal, Value = AssemblyOrderStatus.New });
            return service.SearchPickDetails(queryModel);
        }

        /// <summary>
        /// 查询库位信息
        /// </summary>
        /// <param name="locs"></param>
        /// <returns></returns>
        private List<location> SearchPickDetailLoc(List<string> locs)
        {
            ILocationService service = Unity.Resolve<ILocationService>();
            return service.Search(CommonMethod.BuildSearchParameters(locs.Count, new ConditionItem()
            {
                Field = "LOC",
                Method = QueryMethod.In,
                Value = locs
            }), false);
        }

        /// <summary>
        /// IsCompleted stays false, so the skip processor treats every location as not done.
        /// </summary>
        private class DetailInfo : IsDataCompleted
        {
            public string LOC { get; set; }

            public bool IsCompleted { get; set; }
        }

        /// <summary>
        /// 组装拆分 扫描序列号检查
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="serialNo"></param>
        public void ScanAssemblySerialNoCheck(string assemblyId, string serialNo)
        {
            IAssemblyOrderRelatedData cacheData = Unity.Resolve<IAssemblyOrderRelatedData>();
            cacheData.Register(assemblyId);
            // A serial already on this assembly order is refused as a duplicate.
            if (cacheData.GetSerialDetail(serialNo) != null)
            {
                throw new BusinessException("序列号:[" + serialNo + "]已存在");
            }
            // Any inventory serial with that number in a status other than New blocks assembly.
            if (repo.GetQueryableByQuery<inv_serial>(w => w.SERIAL_NO == serialNo && w.SERIAL_STATUS != InvSerialStatus.New).Any())
            {
                throw new BusinessException("序列号:[" + serialNo + "]在库存中不支持组装");
            }
        }
        #endregion

        #region 组装拆分拣货

        public List<SyncResult> AssemblyPick(List<string> orderIds, List<string> pickIds)
        {
            // Picks are made with UDF1 "Y".
            return Unity.Resolve<AssemblyAppService>().Pick(orderIds, pickIds, new UDFSettingDTO() { UDF1 = "Y" });
        }
        #endregion

        #region 海关相关



        /// <summary>
        /// ASN修改SKU
        /// </summary>
        /// <param name="details">收货明细行</param>
        /// <param name="serialNo">序列号</param>
        public void GKUpdateReceiptDetail(List<ReceiptDetailEditDTO> details, string serialNo)
        {
            // details must not be empty. All lines are taken to belong to the receipt of the first
            // entry.
            string receiptId = details.First().RECEIPT_ID;
            List<decimal> lineIds = details.Select(x => x.LINE_ID).ToList();
            List<receipt_detail_lot> lots = repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.LINE_ID));
            List<receipt_detail_udf> udfs = repo.GetByQuery<receipt_detail_udf>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.LINE_ID));
            foreach (var detail in details)
            {
                // Every line must have both a lot row and a UDF row, or Find returns null here.
                lots.Find(x => x.LINE_ID == detail.LINE_ID).Extend(detail);
                udfs.Find(x => x.LINE_ID == detail.LINE_ID).Extend(detail);
            }
            if (!string.IsNullOrEmpty(serialNo))
            {
                receipt_serial_detail serial = repo.Get<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.SERIAL_NO == serialNo);
                if (serial != null)
                {
                    // The serial is moved onto the first line and marked Received.
                    serial.RECEIPT_LINE_ID = details.First().LINE_ID;
                    serial.SERIAL_STATUS = SerialStatus.Received;
                }
            }
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 海关撤销标记
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="lineIds">收货明细行id</param>
        /// <param name="serialNo">序列号</param>
        public void GKReverse(string receiptId, List<decimal> lineIds, string serialNo = null)
        {
            if (!string.IsNullOrEmpty(serialNo))
            {
                receipt_serial_detail serial = repo.Get<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.SERIAL_NO == serialNo);
                if (serial != null)
                {
                    // The serial is flagged only when serialNo is given and found.
                    serial.RECEIPT_SERIAL_UDF1 = "Y";
                }
            }

            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "RECEIPT_ID",
                Value = receiptId,
            });
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "LINE_ID",
                Method = QueryMethod.In,
                Value = lineIds,
            });
            // Appointment details of the listed lines get APPOINTMENT_UDF1 "Y".
            UnitOfWorkWrap.BatchUpdate<receipt_appointment_detail>(queryModel, x => new receipt_appointment_detail()
            {
                APPOINTMENT_UDF1 = "Y"
            });

            // One commit saves the serial flag with the batch update.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 收货明细点击-创建异常-海关需求
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="abnormalDTO"></param>
        public void GKCreateAbnormal(string receiptId, decimal lineId, GKAbnormalDTO abnormalDTO)
        {
            // Abnormal creation is locked per receipt under the name "Create".
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("Create", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                GKCreateAbnormalProcess process = this.Unity.Resolve<GKCreateAbnormalProcess>();
                this.UnitOfWorkWrap.ProhibitCommit();
                process.Init(receiptId, lineId, abnormalDTO);
                process.Exceute();
                Commit();
            }
        }

        /// <summary>
        /// 海关撤销
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="lineId">ASN序列行号</param>
        /// <exception cref="BusinessException"></exception>
        public void GKCancelScan(string receiptId, decimal lineId)
        {
            // Only serials still in Received status on this line can be undone.
            List<receipt_serial_detail> serials = repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_LINE_ID == lineId && x.SERIAL_STATUS == SerialStatus.Received, true);
            if (!serials.Any())
            {
                throw new BusinessException("没有可撤销的序列号");
            }
            serials.ForEach(s => s.SERIAL_STATUS = SerialStatus.CancelReceiving);
            receipt_detail_udf detailUdf = repo.GetByID<receipt_detail_udf>(receiptId, lineId);
            if (detailUdf != null)
            {
                //清空序列号处理标识
                detailUdf.RD_UDF5 = null;
            }
            UnitOfWorkWrap.Commit();
        }

#if CANNOT_COMPILE // never called (AlreLiaService is used nowhere); it runs GKReceivingProcess.Execute, left out
        /// <summary>
        /// 整单收货。海关ASN使用
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        public GKReceivingResult GKReceiving(string receiptId)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("GKReceiving", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                GKReceivingProcess process = this.Unity.Resolve<GKReceivingProcess>();
                process.Init(receiptId);
                process.Execute();
                return new GKReceivingResult()
                {
                    PrintLpnIds = process.PrintLpnIds,
                    PrintGuids = process.PrintGuids
                };
            }
        }
#endif

        public string GetPrintPoint()
        {
            var query = new SCM.RoleManage.DTO.QueryUserPrintPoint
            {
                USERINFO_ID = UserContext.GetLoginUser().UserInfoId.ToString(),
                WH_GID = CommonMethod.GetWhGid(Unity),
                SYS_ID = "WMS"
            };
            SCM.RoleManage.DTO.UserPrintPointEditDTO userPrintPoint = SCMRoleManageClinet.GetInstance().GetUserDefPrintPoint(query);
            if (userPrintPoint == null)
            {
                // Users without a default print point are refused.
                throw new BusinessException("请先设置默认打印点");
            }
            return userPrintPoint.PRINT_POINT_GID;
        }

        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                string info = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    // The receipt prefix is added only when receiptId is given. Without it,
                    // string.Format ignores the extra arguments.
                    info = "{0}[{1}]" + info;
                }
                throw new BusinessException(string.Format(C.R(info), C.R("RECEIPT_ID"), receiptId));
            }
        }

        #endregion
        #region 出库单计划拣货任务序列号采集
        /// <summary>
        /// 出库单计划拣货任务序列号采集
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="productTypes"></param>
        /// <returns></returns>
        public object GetSerialCollectPickDetails(string orderId, List<string> productTypes)
        {
            SerialCollectProcess process = this.Unity.Resolve<SerialCollectProcess>();
            process.Init(orderId);
            return process.GetPickDetails(productTypes);
        }

        public void CollectSerial(string orderId, List<ShippingSerialDetailHistoryEditDTO> details)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("SerialNoCollect", orderId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                SerialCollectProcess process = this.Unity.Resolve<SerialCollectProcess>();
                process.Init(orderId);
                process.Collect(details);
                // The event log is sent on a background task with its own warehouse context, from
                // the callback handed to Commit.
                this.Commit(() =>
                {
                    TaskContextWithWh taskUnityWithWh = new TaskContextWithWh(Unity);
                    taskUnityWithWh.RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }
        #endregion

        #region 一键组装

        public void OnekeyAssembly(string receiptId, List<string> guIds)
        {
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("AutoCreateAssemblyOrderAndExecuteProcessor", receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();

                AlreLiaAssemblyDetailBuildLotProcess addprocess = this.Unity.Resolve<AlreLiaAssemblyDetailBuildLotProcess>();
                AssemblyAppService assemblyAppSecvie = this.Unity.Resolve<AssemblyAppService>();
                GenerateAssemblyOrderDataProcessor generateProcessor = this.Unity.Resolve<GenerateAssemblyOrderDataProcessor>();
                AssemblyGenerateShippingAllocateDetailProcess shippingAllocate = this.Unity.Resolve<AssemblyGenerateShippingAllocateDetailProcess>();
                GenerateAssemblyDetailList detailProcess = this.Unity.Resolve<GenerateAssemblyDetailList>();
                ReceiptHistoryGenerateAssemblySerialDetailProcessor serialProcess = this.Unity.Resolve<ReceiptHistoryGenerateAssemblySerialDetailProcessor>();

                generateProcessor.Init(receiptId, guIds, null);
                assemblyAppSecvie.SetAssemblyAdditionalProcess(addprocess);

                // Both lambdas are read only when OnekeyAssemblys runs. GenerateData() is
                // evaluated as its argument first, so by then ReceiptDetailHistorys holds the
                // generated rows.
                shippingAllocate.Init(() => generateProcessor.ReceiptDetailHistorys);
                serialProcess.Init(() => generateProcessor.ReceiptDetailHistorys);
                assemblyAppSecvie.SetGenerateAssemblySerialDetailProcessor(serialProcess);
                assemblyAppSecvie.SetGenerateShippingPickDetailProcess(shippingAllocate);
                assemblyAppSecvie.SetGenerateAssemblyDetailListProcess(detailProcess);
                assemblyAppSecvie.OnekeyAssemblys(generateProcessor.GenerateData());
            }
        }
        #endregion

        #region 盘点
        public List<InvCountDetailQueryDTO> SearchInvCountDetails(string invCountId, SearchParameters searchParameters, GoSkipSetting skipSetting)
        {
            InvCountProcessor process = this.Unity.Resolve<InvCountProcessor>();
            CacheLocationData cacheLocationData = this.Unity.Resolve<CacheLocationData>();

            string[] searchField = new string[] { "INVCOUNT_ID", "INVCOUNT_DETAIL_TYPE", "INVCOUNT_TASK_ID" };
            List<ConditionItem> items = null;
            // With a skip setting, only the three key fields filter the initial load, so every
            // location of the count or task is in the walk. The full query model is applied later,
            // to the chosen location only.
            if (skipSetting != null)
            {
                items = searchParameters.QueryModel.Items.Where(w => searchField.Contains(w.Field)).ToList();
            }
            else
            {
                items = searchParameters.QueryModel.Items;
            }
            List<v_inv_count_detail> details = repo.GetQueryableByQuery<v_inv_count_detail>().Where(new QueryModel() { Items = items }).ToList();
            if (StringHelper.IsEmpty(details))
            {
                return new List<InvCountDetailQueryDTO>();
            }
            List<string> locs = details.Select(x => x.LOC).Distinct().ToList();
            cacheLocationData.RegisterIds(locs);
            process.Init(invCountId);
            List<PageInfo> pageInfos = process.GetInvCountFieldSortPage();
            List<location> locations = cacheLocationData.GetLocations(locs);
            if (StringHelper.IsEmpty(pageInfos))
            {
                pageInfos = CommonMethod.SplitSortField(new PageInfo() { SortField = "LOC_GROUP ASC,PK_LOGICAL_LOC ASC,LOC ASC" });
            }
            List<InvCountProcessor.InvCountLocation> allLocs = CommonMethod.OrderByType(locations, pageInfos).Select(s => new InvCountProcessor.InvCountLocation()
            {
                IsCompleted = false,
                LOC = s.LOC
            }).ToList();

            GoSkipProcessor<InvCountProcessor.InvCountLocation> goSkip = new GoSkipProcessor<InvCountProcessor.InvCountLocation>();
            int skipIndex = goSkip.CalcSkipIndex(allLocs, skipSetting);
            if (skipIndex < 0)
            {
                skipIndex = 0;
            }
            string loc = allLocs[skipIndex].LOC;
            // Only the details of the one location picked by the skip setting are returned, capped
            // at the page size, with the full query model now applied.
            List<v_inv_count_detail> queryDetailDTOs = details.Where(n => n.LOC == loc).AsQueryable().Where(searchParameters.QueryModel).Take(searchParameters.PageInfo.PageSize).ToList();
            return WmsAutoMapper.Mapper.Map(queryDetailDTOs, new List<InvCountDetailQueryDTO>());
        }
        #endregion

        #region 组装拆分相关
        public string AssemblyDetailUniqueNumber => assemblyDetailUniqueNumber;

        public void Assembly(string assemblyId, string lotAttr09, List<AssemblyOrderAssemblyApiDTO> AssemblyPicks, InvKeyDTO detailInv=null)
        {
            AssemblyAppService service = this.Unity.Resolve<AssemblyAppService>();
            AlreLiaAssemblyDetailBuildLotProcess lotProcess = this.Unity.Resolve<AlreLiaAssemblyDetailBuildLotProcess>();
            GenerateAssemblyDetailList detailListProcess = this.Unity.Resolve<GenerateAssemblyDetailList>();
            GenerateAssemblySerialDetail serialDeatil = this.Unity.Resolve<GenerateAssemblySerialDetail>();

            service.SetAssemblyAdditionalProcess(lotProcess);
            service.SetGenerateAssemblySerialDetailProcessor(serialDeatil);

            serialDeatil.Init(assemblyId, lotAttr09, AssemblyPicks);
            detailListProcess.Init(lotAttr09, AssemblyPicks);
            detailListProcess.SetDetailInv(detailInv);
            service.SetGenerateAssemblyDetailListProcess(detailListProcess);

            // Serial numbers of all picks are flattened. Picks with a null list add none.
            service.Assembly(assemblyId, AssemblyPicks.Where(w => w.SerialNos != null).SelectMany(s => s.SerialNos).ToList());
            // The number is exposed through AssemblyDetailUniqueNumber once assembly has run.
            assemblyDetailUniqueNumber = detailListProcess.AssemblyDetailUniqueNumber;
        }
        #endregion

        #region 扩展方法 - 出库
        /// <summary>
        /// 获取组装单
        /// </summary>
        /// <returns></returns>
        public object GetAssemblyOrder(SearchParameters search)
        {
            List<assembly_order> orders = repo.GetByPage<assembly_order>(search).ToList();
            List<string> orderIds = orders.Select(s => s.ASSEMBLY_ID).ToList();

            CacheOwnerInfo cacheOwnerInfo = this.Unity.Resolve<CacheOwnerInfo>();

            //组装件个数
            var assemblyBomSkuCount = repo.GetQueryableByQuery<assembly_bom_detail>(a => orderIds.Contains(a.ASSEMBLY_ID))
                .Select(a => new { a.SKU_ID, a.ASSEMBLY_ID }).Distinct().ToList()
                .GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.Count());

            //组装数量
            var assemblyQtys = repo.GetQueryableByQuery<assembly_detail>(a => orderIds.Contains(a.ASSEMBLY_ID))
                .Select(a => new { a.ASSEMBLY_QTY, a.ASSEMBLY_ID }).ToList()
                .GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.Sum(s => s.ASSEMBLY_QTY));

            foreach (var order in orders.GroupBy(g => g.OWNER_ID))
            {
                // SKUs are loaded into the owner cache up front so the GetSku calls below read
                // from it.
                cacheOwnerInfo.AddSkus(order.Key, order.Select(s => s.SKU_ID).Distinct().ToArray());
            }

            return orders.Select(s =>
            {
                // An order with no detail rows gets a null quantity and a count of 0.
                assemblyQtys.TryGetValue(s.ASSEMBLY_ID, out decimal? qty);
                assemblyBomSkuCount.TryGetValue(s.ASSEMBLY_ID, out int bomSkuCount);
                var order = WmsAutoMapper.Mapper.Map<assembly_order, AssemblyOrderQueryDTO>(s, new AssemblyOrderQueryDTO());
                Quantum.FrameWorkCore.Utility.Extensions.ToConvertValue<AssemblyOrderQueryDTO>(order);
                return new
                {
                    Header = order,
                    AssemblyQty = qty,
                    AssemblyBomSkuCount = bomSkuCount,//组装件个数
                    Sku = WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(cacheOwnerInfo.GetSku(s.OWNER_ID, s.SKU_ID, false), new SkuEditDTO())
                };
            }).ToList();
        }
        #endregion

        #region ASN-更新序列号行号
        /// <summary>
        /// ASN-更新序列号行号
        /// </summary>
        /// <param name="receiptId"></param>
        public void BindReceiptSerialLineId(string receiptId)
        {
            BindReceiptSerialLineIdProcessor process = Unity.Resolve<BindReceiptSerialLineIdProcessor>();
            process.Init(receiptId);
            process.Execute();
            Commit();
        }
        #endregion

        #region 穿梭车上架
#if CANNOT_COMPILE // never called; ShuttlePutawayProcessor (an empty placeholder) has no Init/Execute anywhere in the tree
        /// <summary>
        /// 穿梭车上架
        /// </summary>
        /// <param name="receiptId"></param>
        public void ShuttlePutaway(string receiptId)
        {
            // There is no per-receipt key, so all shuttle putaways in the warehouse run one at a
            // time.
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                // The lock expires after 10 × 60 × 1000 = 600000 ms, that is 10 minutes.
                qlockmgr.SetExpireTime(10 * 60 * 1000);
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                qlockmgr.Lock();
                ShuttlePutawayProcessor process = Unity.Resolve<ShuttlePutawayProcessor>();
                process.Init(receiptId);
                process.Execute();
            }
        }
#endif
        #endregion

        #region 按SKU收货-整箱收
#if CANNOT_COMPILE // never called; ReceivingLpnGenerateDataAndPreProcess.Init/SetDetailFilter are written nowhere in the tree
        /// <summary>
        /// 按货号扫描 收货，需要支持箱号
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">货号</param>
        /// <param name="lot">批属性</param>
        /// <param name="lpnType">容器类型取值文件参考：{2DE2F0B4-659C-F6AD-82A0-8B2891F9ACDA}</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="lpnQty">整箱数量</param>
        /// <param name="options">收货相关属性</param>
        public List<string> ReceivingLpnBySku(string receiptId, string skuId, LotAttributeEditDTO lot, string lpnType, decimal receivedQty, decimal lpnQty, ReceiptOptions options, SkuQueryDTO1 sku, UDFSettingDTO skuUdf, QueryModel detailFilter)
        {
            ReceiptReceivingAppService receiver = this.Unity.Resolve<ReceiptReceivingAppService>();
            ReceivingProcessor process = receiver.GetReceivingProcessor();//系统处理
            receiver.SetReceivingProcessor(process);
            //扩展
            ReceivingLpnGenerateDataAndPreProcess generate = this.Unity.Resolve<ReceivingLpnGenerateDataAndPreProcess>();
            ReceivingLpnResultProcess rlrp = Unity.Resolve<ReceivingLpnResultProcess>();
            // Receiving is split into full cases of lpnQty each, using lpnType.
            generate.Init(receiptId, skuId, receivedQty, lpnQty, lpnType, null, null);
            generate.SetDetailFilter(detailFilter);

            //设置扩展
            receiver.SetGenerateProcess(generate);
            receiver.SetPreReceivingProcess(generate);
            receiver.SetAdditionalProcess(rlrp);

            LotAttributeInfo lotAttr = null;
            if (lot != null)
            {
                lotAttr = new LotAttributeInfo()
                {
                    OnlyPartLot = true,
                    Lot = lot
                };
            }

            receiver.ManualReceiving(receiptId, skuId, lotAttr, options);
            return rlrp.Data.Select(a => a.GUID).ToList();
        }
#endif
        #endregion

        #region 盘点-序列号状态重置
        /// <summary>
        /// 盘点-序列号状态重置
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="loc"></param>
        public void ResetInvCountSerialStatus(string invCountId, string loc)
        {

            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("InvCount", invCountId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                //加锁开始
                qlockmgr.Lock();

                // Only serial rows at this location not already New are reset.
                List<inv_count_serial> serialList = repo.GetByQuery<inv_count_serial>(x => x.INVCOUNT_ID == invCountId && x.LOC == loc && x.INVCOUNT_STATUS_SC != CommonStatus.New, true);
                serialList.ForEach(c => c.INVCOUNT_STATUS_SC = CommonStatus.New);

                UnitOfWorkWrap.Commit();
            }
        }
        #endregion

        #region 自动分配

#if CANNOT_COMPILE // never called (AlreLiaService is used nowhere); the same-SKU revoke step it sets (CreateWaveSameSkuRevokeAdditionProcess) is known nowhere and is no ICreateWaveAdditionProcess
        /// <summary>
        /// 自动分配
        /// </summary>
        /// <param name="ids">出库单号</param>
        public List<SyncResult> AutoAllocate(List<string> ids)
        {
            List<SyncResult> results = new List<SyncResult>();
            CacheShippingOrderRelatedData shippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            OutboundInfoService service = Unity.Resolve<OutboundInfoService>();
            AllocationAppService appSercie = Unity.Resolve<AllocationAppService>();
            WaveTemplateAppService waveTemplate = Unity.Resolve<WaveTemplateAppService>();
            CreateWaveSameSkuRevokeAdditionProcess process1 = Unity.Resolve<CreateWaveSameSkuRevokeAdditionProcess>();
            foreach (var id in ids)
            {
                // Registering each id switches the shared cache to that order before its process
                // flags are read.
                shippingOrderRelatedData.Register(id);
                shipping_process orderProcess = shippingOrderRelatedData.GetOrderProcess();
                List<SyncResult> result = new List<SyncResult>();
                // Orders not flagged for waves are allocated directly. The order-queue switch
                // decides which allocation path is used.
                if (orderProcess.IS_ORDER_WAVE != "Y")
                {
                    if (CommonMethod.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.AutoAllocate, Unity))
                    {
                        result = appSercie.AutoAllocateAsPossible(id);
                    }
                    else
                    {
                        result = service.AutoAllocate(id, Unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
                    }
                }
                else
                {
                    List<SyncResult> checkResult = service.CheckRunWaveShippingOrder(new List<string>() { id });
                    // When the wave check fails for an order, its check results are reported and
                    // no wave is created for it.
                    if (checkResult.Exists(x => x.IS_OK == "N"))
                    {
                        results.AddRange(checkResult);
                        continue;
                    }

                    List<ConditionItem> items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = "SHIPPING_ORDER_ID",
                            Method = QueryMethod.Equal,
                            Value = id
                        }
                    };
                    // The same additional-process instance is set again for every wave order.
                    waveTemplate.SetAdditionalProcess(process1);
                    // Wave orders get a wave from the "原华订单补货" template, restricted to this order
                    // by the condition above.
                    result = waveTemplate.CreateWaves(new List<string> { "原华订单补货" }, items);
                }
                results.AddRange(result);
            }
            return results;
        }
#endif
        #endregion

        #region 盘点取消
        /// <summary>
        /// 盘点取消
        /// </summary>
        /// <param name="id">盘点序列号单号</param>
        /// <param name="lineIds">盘点序列号行号</param>
        /// <param name="type">2：程序打开，3：手持取消，4：监控取消</param>
        public List<SyncResult> RevokeInvCount(string id ,List<decimal>lineIds,string type)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            RevokeInvCountProcess revokeInvCountProcess = Unity.Resolve<RevokeInvCountProcess>();
            using (QuantumLockManagerProxy qlockmgr = QuantumLockManagerProxy.GetQuantumLockManager("RevokeInvCount"))
            {
                qlockmgr.SetWhId(CommonMethod.GetWhGid(Unity));
                //加锁开始
                foreach (decimal lineId in lineIds)
                {
                    try
                    {
                        // The manager is pointed at this count id and line before each Lock, with
                        // one retry.
                        qlockmgr.Init(id, lineId, QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        qlockmgr.Lock();

                        UnitOfWorkWrap.ProhibitCommit();

                        revokeInvCountProcess.Init(id, lineId, type);
                        revokeInvCountProcess.Exceute();
                        Commit();

                        syncResults.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Reset drops the failed line's changes so the next line's commit does not
                        // carry them.
                        UnitOfWorkWrap.Reset();
                        syncResults.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            return syncResults;
        }
        #endregion
    }
}
#endregion
