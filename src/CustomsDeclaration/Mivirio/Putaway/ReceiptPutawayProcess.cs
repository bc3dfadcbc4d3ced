/*
 * Gathers what a putaway of one LPN from an entry location needs and decides which kind of putaway
 * applies. Init must run before the other members. It rejects the LPN if a device task is still
 * open, loads recent receipt history, inventory and putaway details for the LPN, and initialises
 * the shared MivirioCommonProcess with the LPN and location. IsMiJiZoneId then checks the entry
 * location's zone, and GetDeviceType picks the putaway type from the loaded data.
 */
using Quantum.Framework.Infrastructure;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.Putaway
{
   public partial class ReceiptPutawayProcess
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> _unitOfWork;
        public List<receipt> receipts;
        List<string> receiptIds;
        string receiptId;
        List<receipt_detail_history> receiptDetailHistory;
        List<putaway_detail> putawayDetails;
        List<vinventory> invList;
        string skuId;
        lpn lpnData;
        string lpnId;
        string fromLoc;
        string udf3;
        string height;
        MivirioCommonProcess process;
        /// <summary>
        /// 收货中/已收货的入库单才能上架
        /// </summary>
        readonly List<int> filterStatus = new List<int> { ReceiptStatus.PartReceived, ReceiptStatus.Received };

        public ReceiptPutawayProcess(IWmsWorkContext unity)
        {
            this._unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.process = unity.Resolve<MivirioCommonProcess>();
        }



        /// <summary>
        /// lpnId is set before CheckLpnTaskComplete because that check queries by it.
        /// </summary>
        public void Init(string _lpnId, string _fromLoc,string _height,string _udf3)
        {
            lpnId = _lpnId;
            CheckLpnTaskComplete();
            fromLoc = _fromLoc;
            udf3 = _udf3;
            height = _height;           
            // Only receipts in PartReceived or Received status count. Their IDs limit the history
            // query to rows from the last three months for this LPN whose RDH_UDF9 is not "Y".
            receipts = repo.GetByQuery<receipt>(n => filterStatus.Contains(n.RECEIPT_STATUS_SC),true,false);
            receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();
            receiptDetailHistory = repo.GetByQuery<receipt_detail_history>(n => receiptIds.Contains(n.RECEIPT_ID) && n.CREATED_DATE >= DateTime.Now.AddMonths(-3) && n.LPN_ID == lpnId && n.RDH_UDF9 != "Y", true, false);
            if (receiptDetailHistory.IsEmpty())
            {
                putawayDetails = new List<putaway_detail>();
            }
            // The first history row's receipt is used for the putaway detail query below; with no
            // history it is null.
            receiptId = receiptDetailHistory.FirstOrDefault()?.RECEIPT_ID;
            invList = repo.GetByQuery<vinventory>(n => n.LPN_ID == lpnId, true, false);
            putawayDetails = repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && x.LPN_ID == lpnId,true,false);
            process.Init(lpnId, fromLoc);
            // skuId comes from the first putaway detail, or is null when there is none.
            skuId = putawayDetails.FirstOrDefault()?.SKU_ID;

        }

        /// <summary>
        /// A device task counts as done only in Finished or EXCEPTION status. Any other task row
        /// for this LPN raises a BusinessException, so Init stops before loading anything.
        /// </summary>
        void CheckLpnTaskComplete()
        {
            var statusList = new List<int>()
            {
                EnumExtensions.Ordinal(DeviceExcuteStatus.Finished),
                EnumExtensions.Ordinal(DeviceExcuteStatus.EXCEPTION)
            };
            var interactiveExists = repo.GetQueryableByQuery<device_interactive_task>(x => x.LPN_ID == lpnId && !statusList.Contains(x.EXECUTE_STATUS), false).Any();
            if (interactiveExists)
            {
                throw new BusinessException($"当前托盘{lpnId}存在正在执行的任务");
            }
        }
        /// <summary>
        /// Uses the fromLoc stored by Init; an unknown location raises a BusinessException instead
        /// of returning false.
        /// </summary>
        public bool IsMiJiZoneId()
        {
            var location = repo.GetByID<location>(fromLoc);
            if (location == null)
            {
                throw new BusinessException($"上架口{fromLoc}不存在");
            }
            return process.IsMiJiZoneId(location.ZONE_ID);
        }
        public List<receipt_detail_history> ReceiptDetailHistory { get {return  receiptDetailHistory; } }
        public List<putaway_detail> PutawayDetails { get { return putawayDetails; } }
        public List<vinventory> InvList { get { return invList; } }

        /// <summary>
        /// Checks in priority order. Any receipt history means a closed-device putaway, even when
        /// the LPN also holds inventory. Otherwise a fixed LPN_UDF5 marker on the common process's
        /// LPN data means an inventory putaway, and otherwise existing inventory means a normal
        /// putaway. With none of these the result is null.
        /// </summary>
        public LpnReturnLocTypeNew? GetDeviceType() 
        {
            if (!receiptDetailHistory.IsEmpty())
            {
                return LpnReturnLocTypeNew.CloseDevicePutaway;
            }
            if (process.LpnData?.LPN_UDF5 == "盘点下架")
            {
                return LpnReturnLocTypeNew.InvenotyPutaway;
            }
            if (!invList.IsEmpty())
            {
                return LpnReturnLocTypeNew.NormalPutaway;
            }
            return null;
        }

    }
}
