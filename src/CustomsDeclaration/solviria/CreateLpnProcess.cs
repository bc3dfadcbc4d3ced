/*
 * Creates LPN (pallet/case) detail records for one receipt. Init sets the receipt, an optional
 * line id or existing LPN detail, a print count and a product lot; the two setters switch optional
 * behaviour and must be called before Exceute. Exceute loads cached receipt details, the receipt's
 * existing LPN details, level-4 pack details, the highest pile number and the warehouse
 * configuration. It then runs checks that throw BusinessException, computes the new LPNs and
 * creates them through ILpnDetailService. Results are exposed through Data and Datas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class CreateLpnProcess : AppServiceBase
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        protected CrudRepositoryBase repo;
        private CacheReceiptRelatedData relatedData;
        private string receiptid;
        private decimal lineid;
        private lpn_detail lpnDetail;
        /// <summary>
        /// Print count; when positive it fixes how many LPNs are made from the first matching
        /// detail instead of deriving the count from pack quantities.
        /// </summary>
        private int num;
        /// <summary>
        /// Both check flags are set only when Init gets no lpnDetail, and are true only for a
        /// whole-order run (lineId 0).
        /// </summary>
        private bool checkOrderStatus;
        private bool checkOrderHasLpn;
        private List<v_receipt_detail_list> details;
        private receipt_udf receiptUdf;
        private List<lpn_detail> lpnDetails;
        private List<pack_detail> packDetails;
        private ILpnDetailService lpnDetailService;

        public CreateLpnProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this.lpnDetailService = unity.Resolve<ILpnDetailService>();
        }
        /// <summary>
        /// Advanced by GenerateLpnDetails so pile numbers keep counting across every SKU/lot group
        /// in one run.
        /// </summary>
        private string lastSerialNumber;
        private string lastPileNumber;
        private DTO_LOGIN_USER_INFO user;
        private WHConfigQueryDTO whConfig;
        private string productLot;
        private bool isCheckDetailHasLot;
        private bool isGenerateNewProductLot;
        
        /// <summary>
        /// Must run before Exceute, since every later step reads these fields.
        /// </summary>
        public void Init(string receiptid, int printNum = 0, decimal lineId = 0, string productLot = null, lpn_detail lpnDetail = null)
        {
            this.receiptid = receiptid;
            this.lineid = lineId;
            this.lpnDetail = lpnDetail;
            if (lpnDetail == null)
            {
                // Example: Init("R1") gives lineId 0 and no lpnDetail, so both the status check
                // and the existing-LPN check apply; Init("R1", lineId: 5) skips both.
                this.checkOrderStatus = lineId == 0;
                this.checkOrderHasLpn = lineId == 0;
            }
            this.num = printNum;
            this.productLot = productLot;
        }

        public void SetIsCheckDetailHasLot(bool isCheckDetailHasLot)
        {
            this.isCheckDetailHasLot = isCheckDetailHasLot;
        }

        public void SetIsGenerateNewProductLot(bool isGenerateNewProductLot)
        {
            this.isGenerateNewProductLot = isGenerateNewProductLot;
        }

        /// <summary>
        /// Appends the first detail's RD_UDF4, RD_UDF2 and RD_UDF3 to the product lot, so lot "A"
        /// with values "x", "y", "z" becomes "Axyz". Exceute calls it after CheckOrderDetailsExist,
        /// so details is not empty here.
        /// </summary>
        private void GenerateNewProductLot()
        {
            if (!this.isGenerateNewProductLot)
            {
                return;
            }

            var detail = this.details.FirstOrDefault();
            this.productLot = this.productLot + detail.RD_UDF4 + detail.RD_UDF2 + detail.RD_UDF3;
        }
        
        /// <summary>
        /// The order is required: SetRelatedData fills details and the cache behind Order, which
        /// the checks read. The product lot must be final before CalculateLpnDetails because it
        /// goes into LPN ids and produce dates. CheckLpnAlreadyExist runs before AddLpnDetails, so
        /// nothing is created when any id clashes.
        /// </summary>
        public void Exceute()
        {
            this.SetRelatedData();
            this.CheckOrderExist();
            this.CheckOrderDetailsExist();
            this.CheckOrderDetailsHasLot();
            this.CheckOrderStatus();
            this.CheckCreateLpnDetailExist();
            this.GenerateNewProductLot();
            var lpnDetails = this.CalculateLpnDetails();
            this.CheckLpnAlreadyExist(lpnDetails);
            this.AddLpnDetails(lpnDetails);
        }
       
        private void SetRelatedData()
        {
            // Registering the receipt in the cache must come before GetVDetails and any use of
            // Order.
            this.relatedData.Register(receiptid);
            this.details = relatedData.GetVDetails().AsQueryable().Where(this.BuildQuery()).ToList();
            this.lpnDetails = this.GetLpnDetail();
            // Pack details depend on details, and the last pile number depends on lpnDetails, so
            // these calls keep this order.
            this.packDetails = this.GetPackDetails();
            this.SetLastPileNumber();
            this.SetWhConfig();
        }

        /// <summary>
        /// The current warehouse's configuration (its WHCONFIGUDF2 prefixes the generated LPN ids).
        /// </summary>
        private void SetWhConfig()
        {
            this.whConfig = CommonMethod.GetCurrentWhConfig(this.unity);
        }

        /// <summary>
        /// A positive line id takes precedence over lpnDetail. With neither, the query has no
        /// conditions and every detail of the receipt is used.
        /// </summary>
        private QueryModel BuildQuery()
        {
            var query = new QueryModel();
            if (this.lineid > 0)
            {
                query.Items.Add(new ConditionItem()
                {
                    Field = "LINE_ID",
                    Method = QueryMethod.EqualTo,
                    Value = this.lineid,
                });
            }
            else if (this.lpnDetail != null)
            {
                query.Items.Add(new ConditionItem()
                {
                    Field = "SKU_ID",
                    Method = QueryMethod.EqualTo,
                    Value = this.lpnDetail.SKU_ID,
                });
                query.Items.Add(new ConditionItem()
                {
                    Field = "LOT_ATTR01",
                    Method = QueryMethod.EqualTo,
                    Value = this.lpnDetail.PRODUCT_LOT_NO,
                });
            }

            return query;
        }
        
        /// <summary>
        /// Data keeps the computed DTOs. Datas collects the entity that lpnDetailService.LpnDetail
        /// holds after each Create, one per DTO and in the same order.
        /// </summary>
        private void AddLpnDetails(List<LpnDetailEditDTO> lpnDetails)
        {
            this.Data = lpnDetails;
            this.Datas = new List<lpn_detail>();
            foreach (var editDto in lpnDetails)
            {
                this.lpnDetailService.Create(editDto);
                this.Datas.Add(this.lpnDetailService.LpnDetail);
            }
        }

        public List<LpnDetailEditDTO> Data { get; private set; }

        public List<lpn_detail> Datas { get; private set; }

        private void SetLastPileNumber()
        {
            // Takes the greatest LPN_DUDF20 by string ordering. FirstOrDefault gives null when the
            // receipt has no LPN details, and the null is handed on to GetSerialNumber.
            this.lastPileNumber = this.lpnDetails.OrderByDescending(a => a.LPN_DUDF20)?.FirstOrDefault()?.LPN_DUDF20;
        }

        private List<LpnDetailEditDTO> CalculateLpnDetails()
        {
            var result = new List<LpnDetailEditDTO>();
            // With a print count, all LPNs are built from the first detail only and pack
            // quantities are ignored.
            if (this.num > 0)
            {
                var detail = this.details.First();
                result = this.GenerateLpnDetails(detail, this.num);
            }
            else
            {
                // Group by SKU_ID and LOT_ATTR01
                foreach (var keyValuePair in this.details
                             .GroupBy(a => new { a.SKU_ID, a.LOT_ATTR01 })
                             .ToDictionary(k => k.Key, v => v.ToList()))
                {
                    var currentDetail = keyValuePair.Value.First();
                    // A pack quantity of 0 is treated as 1 to avoid dividing by zero. First throws
                    // if no level-4 pack detail exists for the group's PACK_ID.
                    var packQty = this.packDetails.First(a => a.PACK_ID == currentDetail.PACK_ID).PACK_QTY.Value == 0
                        ? 1
                        : this.packDetails.First(a => a.PACK_ID == currentDetail.PACK_ID).PACK_QTY.Value;
                    // One LPN per started pack: an expected total of 25 with pack quantity 10
                    // gives Ceiling(2.5) = 3 LPNs.
                    var currentNum = Math.Ceiling(keyValuePair.Value.Sum(a=>a.EXPECTED_QTY.Value) / packQty).ToIntNum();
                    var currentLpnDetail = this.GenerateLpnDetails(currentDetail, currentNum);
                    result.AddRange(currentLpnDetail);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Each iteration derives the next pile number from lastPileNumber and then stores it, so
        /// consecutive LPNs get successive serials.
        /// </summary>
        private List<LpnDetailEditDTO> GenerateLpnDetails(v_receipt_detail_list detail, int num)
        {
            var result = new List<LpnDetailEditDTO>();
            for (var i = 0; i < num; i++)
            {
                var currentPileNumber = this.GetPileNumber(this.lastPileNumber);
                var lpnId = this.GenerateLpn(detail, currentPileNumber);
                var lpnDetail = this.GenrateLpnDetail(detail, lpnId);
                lpnDetail.LPN_DUDF20 = currentPileNumber;
                result.Add(lpnDetail);
                this.lastPileNumber = currentPileNumber;
            }
            return result;
        }

       /// <summary>
       /// Copies the row into a v_receipt_detail through Extend to read its fields. A non-blank
       /// productLot replaces LOT_ATTR01 as both the lot number and the source of the produce date.
       /// </summary>
       public LpnDetailEditDTO GenrateLpnDetail<T>(T data, string lpnId)
        {
            var tObj = new v_receipt_detail();
            tObj.Extend(data);
            return new LpnDetailEditDTO
            {
                RECEIPT_ID = this.Order.RECEIPT_ID,
                RECEIPT_EXTERNAL_ID = this.Order.EXTERNAL_RECEIPT_ID,
                SKU_ID = tObj.SKU_ID,
                SKU_NAME = tObj.SKU_NAME,
                OWNER_ID = tObj.OWNER_ID,
                PRODUCT_LOT_NO = string.IsNullOrWhiteSpace(this.productLot) ? tObj.LOT_ATTR01 : this.productLot,
                SAP_LOT_NO = tObj.EXTERNAL_LOT,
                LPN_ID = lpnId,
                CASE_ID = lpnId,
                TO_LPN_ID = lpnId,
                LPN_DUDF10 = "Y",
                PRODUCE_DATE = GetFormatDate(string.IsNullOrWhiteSpace(this.productLot) ? tObj.LOT_ATTR01 : this.productLot),
            };
        }

      /// <summary>
      /// Parses the first eight characters as yyyyMMdd. Strings shorter than eight characters give
      /// null, and a prefix that is not a valid date makes ParseExact throw FormatException.
      /// </summary>
      private DateTime? GetFormatDate(string dateString)
      {
        if (dateString.IsNotNullOrEmpty() && dateString.Length > 7)
        {
          return DateTime.ParseExact(dateString.Substring(0, 8), "yyyyMMdd", CultureInfo.CurrentCulture);
        }

        return null;
      }
        
      private string GenerateLpn(v_receipt_detail_list detail, string pileNumber)
        {
            // The id is the warehouse's WHCONFIGUDF2, then the SKU, the lot and the pile number.
            // Prefix "W", SKU "S1", lot "L9" and pile p give "WS1L9" + p.
            return this.whConfig.WHCONFIGUDF2
                    + detail.SKU_ID + (string.IsNullOrWhiteSpace(this.productLot) ? detail.LOT_ATTR01 : this.productLot)
                    + pileNumber;
        }

        private string GetPileNumber(string lastPileNumber)
        {
            return CommonMethod.GetSerialNumber(lastPileNumber, 3);
        }

        /// <summary>
        /// Read from the cache on every access, so it reflects whatever receipt was last
        /// registered.
        /// </summary>
        private receipt Order => this.relatedData.GetOrder();

        /// <summary>
        /// Fetches every LPN detail of the receipt, sorted by LPN_DUDF20 descending.
        /// </summary>
        private List<lpn_detail> GetLpnDetail()
        {
            var searchParameters = new SearchParameters();
            searchParameters.PageInfo.SortField = "LPN_DUDF20 DESC";
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "RECEIPT_ID",
                Method = QueryMethod.EqualTo,
                Value = this.receiptid
            });
            return this.lpnDetailService.Search(searchParameters);
        }

        private List<pack_detail> GetPackDetails()
        {
            // Only level "4" pack rows are loaded; CalculateLpnDetails expects one for each
            // PACK_ID it meets.
            var packIds = this.details.Select(a => a.PACK_ID).Distinct().ToList();
            return this.repo
                .GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID) && x.PACK_LEVEL == "4").ToList();
        }
        
        private void CheckCreateLpnDetailExist()
        {
            // Only whole-order runs reject a receipt that already has LPN details; single-line and
            // lpnDetail runs add more.
            if (this.lpnDetails.Any() && this.checkOrderHasLpn)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]已存在托盘码"), this.receiptid));
            }
        }

        private void CheckLpnAlreadyExist(List<LpnDetailEditDTO> lpnDetails)
        {
            // Looks for any computed id already stored with LPN_DUDF10 "Y" in any receipt. The
            // message names the SKU, lot, LPN id and receipt of the first match found.
            var lpnIds = lpnDetails.Select(a => a.LPN_ID).Distinct().ToList();
            var lpnDetail = this.repo.GetByQuery<lpn_detail>(a => lpnIds.Contains(a.LPN_ID) && a.LPN_DUDF10 == "Y")
                .FirstOrDefault();
            if (lpnDetail != null)
            {
                throw new BusinessException(string.Format(C.R("货品[{0}]生产批次[{1}]已生成箱码[{2}]信息,请到订单[{3}]中进行补打"),
                    lpnDetail.SKU_ID, lpnDetail.PRODUCT_LOT_NO, lpnDetail.LPN_ID, lpnDetail.RECEIPT_ID));
            }
        }

        private void CheckOrderExist()
        {
            if (this.Order == null)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]不存在"), this.receiptid));
            }
        }

        private void CheckOrderDetailsExist()
        {
            if (!this.details.Any())
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]明细不存在"), this.receiptid));
            }
        }

        /// <summary>
        /// Enabled only through SetIsCheckDetailHasLot. When on, a single detail with an empty
        /// LOT_ATTR01 stops the run.
        /// </summary>
        private void CheckOrderDetailsHasLot()
        {
            if (!this.isCheckDetailHasLot)
            {
                return;
            }           

            if (this.details.Any(x => string.IsNullOrEmpty(x.LOT_ATTR01)))
            {
                throw new BusinessException(C.R("生产批次为空"));
            }
        }

        private void CheckOrderStatus()
        {
            // For whole-order runs the receipt status must be New; other runs skip this check.
            if (this.Order.RECEIPT_STATUS_SC != ReceiptStatus.New && this.checkOrderStatus)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]状态不是开放"), this.receiptid));
            }
        }
     }
}
