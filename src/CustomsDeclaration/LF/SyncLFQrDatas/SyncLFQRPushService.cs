using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.FrameworkBase.Contract;
using Quantum.FrameworkScmBase.HSCodeQueryService;
using SCM.Contract.Common.Models.Model;
using SCM.Framework.Common.Attr;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.LF.HTTP;
using SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas.tools;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    /// <summary>
    /// QR码数据推送到LF服务.
    /// </summary>
    public partial class SyncLFQRPushService
    {
        /// <summary>
        /// Set only by GetChild; an instance made any other way has no HTTP service, and Run fails
        /// at the push.
        /// </summary>
        protected LFSynDataDetailHttpService httpService;

        /// <summary>
        /// 待推送的数据
        /// </summary>
        protected List<sku_tc_qr> nowPushDatas;


        /// <summary>
        /// 读取数据
        /// </summary>
        /// <returns></returns>
        public virtual List<sku_tc_qr> GetQRDatas(SearchParameters para, DatabaseEnum dataSource = DatabaseEnum.Read)
        {
            var query = repo.GetQueryableByQuery<sku_tc_qr>().Where(para.QueryModel);
            return query.ToList();
        }

#if CANNOT_COMPILE // never called (LFService.18 pushes through PushDatas); LFSynDataDetailHttpService.ProcessPushDatas is written nowhere in the tree
        /// <summary>
        /// 生成推送的数据
        /// </summary>
        /// <returns></returns>
        public virtual void Run()
        {
            // A null result means there is nothing to push; subclasses return null when no rows
            // were found.
            var pushDatas = this.BuildPushDatas();
            if (pushDatas == null)
            {
                return;
            }
            Console.WriteLine(JsonHelper.ToJson(pushDatas));
            // 执行推送任务
            var pushRt = this.httpService.ProcessPushDatas(pushDatas);

            //  处理下推送结果
            this.UpdateQrFlag(pushRt);
            return;
        }
#endif

        /// <summary>
        /// 生成推送的数据 这个是基类 需要子类初始化这个 this.nowType 推送不同的状态
        /// </summary>
        /// <returns></returns>
        public virtual List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            return null;
        }

        /// <summary>
        /// 重新构建推送的数据
        /// </summary>
        /// <returns></returns>
        protected List<SyncLFQRPushDataClass> BuildNowPushData()
        {
            List<SyncLFQRPushDataClass> pushDatas = new List<SyncLFQRPushDataClass>();
            // If grouping fails, everything is sent as one unnumbered page under the first row's
            // bill, so a single error still produces a push.
            try
            {
                this.buildLFQRPageClassList(pushDatas);
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex.Message, ex);
                pushDatas.Add(this.BuildBillAndQrsPageData("", this.nowPushDatas));
            }

            return pushDatas;
        }


        /// <summary>
        /// 构建数据.
        /// </summary>
        /// <param name="pushDatas"></param>
        private void buildLFQRPageClassList(List<SyncLFQRPushDataClass> pushDatas)
        {
            // .先按单据做多个数据， 在需要做分批 分批可能不存在多个单据
            var nowBillId = "";
            List<sku_tc_qr> nowQrDatas = new List<sku_tc_qr>();
            // Rows are cut into a new group each time RECEIPT_BILL changes, so rows must arrive
            // sorted by bill. Otherwise one bill is split into several groups.
            foreach (var item in this.nowPushDatas)
            {
                // 单据编码和上一条记录不同.
                if (nowBillId != item.RECEIPT_BILL)
                {
                    // .先生成上一单的数据.
                    if (nowBillId != "")
                    {
                        // Pass a copy if this ever becomes deferred, because the list is cleared
                        // right after.
                        _BuildNowQrDatas(pushDatas, nowQrDatas);
                    }
                    nowQrDatas.Clear();
                    nowBillId = item.RECEIPT_BILL;
                    //  .				EASN不允许单个SN码分多批发送；EADN，EA不允许多个DN合并发送，但允许拆分多批发送；VAL不允许合并或拆分
                }
                nowQrDatas.Add(item);              
            }
            if (nowQrDatas.Any())
            {
                _BuildNowQrDatas(pushDatas, nowQrDatas);

            }
        }

        private void _BuildNowQrDatas(List<SyncLFQRPushDataClass> pushDatas, List<sku_tc_qr> nowQrDatas)
        {
            // Batch rules per type: EASN and unknown types send the whole group as one page. EADN,
            // RTKIT and RT split into pages of up to 250 codes, at most 4 pages per bill.
            int onePackCount;
            int packCounts;
            bool canSplit = false;
            switch (this.nowType)
            {
                case "EASN":
                    onePackCount = 1;
                    packCounts = 1;
                    break;
                case "EADN": // .只能一个单据能合并其它单据不能合并.  批次处理
                    onePackCount = 250;
                    packCounts = 4;
                    canSplit = true;
                    break;
                case "RTKIT":
                    onePackCount = 250;
                    packCounts = 4;
                    canSplit = true;
                    break;
                case "RT":
                    onePackCount = 250;
                    packCounts = 4;
                    canSplit = true;
                    break;
                default:
                    onePackCount = 1;
                    packCounts = 1;
                    break; ;
            }
            if (canSplit)
            {
                int packNo = 0;
                while (true)
                {
                    var packData = nowQrDatas;
                    // For example, 620 codes give pages 0, 1 and 2 with 250, 250 and 120 codes. A
                    // group of exactly 250 gives one page and then stops on the empty remainder.
                    if(nowQrDatas.Count>= onePackCount)
                    {
                        packData = nowQrDatas.Take(onePackCount).ToList();
                        nowQrDatas = nowQrDatas.Skip(onePackCount).ToList();
                    }
                    else
                    {
                        nowQrDatas = new List<sku_tc_qr>();
                    }                   
                    // .构建一个分批处理的数据
                    pushDatas.Add(this.BuildBillAndQrsPageData(packNo.ToString(), packData));
                    packNo++;
                    if (nowQrDatas.Count <= 0)
                    {
                        break;
                    }
                    // After 4 pages (1000 codes) the loop stops. The codes left over are not sent
                    // in this run and keep FLAG N.
                    if (packNo >= packCounts)
                    {
                        // .最多发送4个包   多余的数据丢弃.
                        break;
                    }

                }
            }
            else
            {
                pushDatas.Add(this.BuildBillAndQrsPageData("", nowQrDatas));
            }
        }

        /// <summary>
        /// 生成一页的数据.
        /// </summary>
        /// <param name="packNo"></param>
        /// <param name="packData"></param>
        /// <returns></returns>
        private SyncLFQRPushDataClass BuildBillAndQrsPageData(string packNo, List<sku_tc_qr> packData)
        {
            // packData must not be empty; the bill number and warehouse are read from the first
            // row.
            var pageData = new SyncLFQRPushDataClass
            {
                BillNo = packData[0].RECEIPT_BILL,
                QrNumbers = (from s in packData
                             select s.QR_NUMBER).ToList(),
                PackID = packNo,  
                WhId=packData[0].WH_ID
            };

            return pageData;
        }

        #region EIT特有处理
#if CANNOT_COMPILE // never called; LFSynDataDetailHttpService has no (repo, nowType) constructor anywhere in the tree
        /// <summary>
        /// 获取子类对象
        /// </summary>
        /// <param name="nowType"></param>
        /// <returns></returns>
        public static SyncLFQRPushService GetChild(string nowType, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            SyncLFQRPushService child;
            // The type is upper-cased only for choosing the subclass. The HTTP service gets
            // nowType exactly as passed in.
            switch (nowType.ToUpper())
            {
                case "EASN":
                    child = new ASNQRPushService();
                    break;
                case "EADN":
                    child = new EADNQRPushService();
                    break;
                case "RTKIT":
                    child= new RTKITQRPushService();
                    break;
                case "RT":
                    child = new RTQRPushService();
                    break;
                default:
                    // Returns null for an unknown type, so callers must check the result before
                    // using it.
                    return null;
            }
            child.httpService = new LFSynDataDetailHttpService(repo, nowType);
           
            return child;
        }
#endif

        /// <summary>
        /// 数据仓库
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>
        /// 当前的类型
        /// </summary>
        protected string nowType;

        /// <summary>
        /// 设置Repo
        /// </summary>
        /// <param name="repo"></param>
        public void SetRepo(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 没推送的标识.
        /// </summary>
        protected string NoPushSignal = "N";

        /// <summary>
        /// 已经经推送的标识
        /// </summary>
        protected string HasPushSignal = "Y";

        /// <summary>
        /// 更新推送的信息.
        /// </summary>
        /// <param name="pushRt"></param>
        private void UpdateQrFlag(List<SyncLFQRPushDataClass> pushRt)
        {

            //    每次最多发送1000条数据（含其他DN或EA指令，若1000条无法发送完该DN或EA下所有数据，请勿合并发送，超过该笔DN或EA自动剩余数据仍沿用1000内的逻辑继续发送）；

            should_sync_lf_datas_const? parent = nowType switch
            {
                "ASN" => should_sync_lf_datas_const.I02,
                "RT" => should_sync_lf_datas_const.O02,
                "RTKIT" => should_sync_lf_datas_const.O02,
                "EADN" => should_sync_lf_datas_const.O02,
                _ => (should_sync_lf_datas_const?)null
            };
            // 转化成单类处理可能导致 LF那边通知不了我们.

            string strParent = parent?.GetDescription();
            // The flag is set from the stored HTTP detail status of each row, not from pushRt. A
            // row with no matching detail keeps its current flag.
            foreach (var pageData in this.nowPushDatas)
            {
                // 这里应该也可以使用批量获取？
                var detailHttp = repo.GetQueryableByQuery<should_sync_lf_http_detail>(d =>
                    d.ds_key == pageData.LINE_ID && d.parent_api_api_id == strParent);
                if (detailHttp == null || !detailHttp.Any())
                {
                    continue;
                }
                // Only a true status marks the row Y. A false or null status writes N, so the row
                // is pushed again next run.
                var status = detailHttp.First().status == true ? this.HasPushSignal : this.NoPushSignal;

                pageData.FLAG = status;
                repo.Update(pageData);
            }
           
        }


        #endregion
    }
}
