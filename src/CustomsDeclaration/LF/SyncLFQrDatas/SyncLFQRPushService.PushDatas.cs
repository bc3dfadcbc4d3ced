/*
 * Reads unpushed QR code rows from one warehouse database, enriches them with receipt serial
 * details from another, posts them in batches as JSON to a configured URL, and marks each posted
 * batch as pushed. PushDatas drives the flow: a subclass's BuildPushDatas loads and shapes the
 * rows, GroupByPushSize splits them into batches, SendDataAsync posts each batch and throws unless
 * the reply status is "00", and UpdateQrPushFlag then sets FLAG to 'Y' inside a transaction. The V
 * and W subclasses differ in which STATE values they select; both select FLAG 'N', meaning not yet
 * marked as pushed. SetParam must be called before PushDatas, because the warehouse configs, owner
 * filter, batch size, URL and token it fills are read throughout.
 */
using Dapper;
using FluentFTP.Helpers;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.DTO.Customization.CBWMS.CW;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Customization.OP;
using SCM.WMS7.DTO.Customization.Tools;
using SCM.WMS7.DTO.Story;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.API;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.CloudStory;
using SCM.WMS7.Service.Customization.BIWMS.CloudTask;
using SCM.WMS7.Service.Customization.BORN;
using SCM.WMS7.Service.Inventory.Recount;
using SCM.WMS7.Service.OwnerInterface;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Warehouse;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    /// <summary>
    /// 同步二维码
    /// </summary>
    public abstract partial class SyncLFQRPushService : SyncLFQRDataInterface
    {
        protected IWmsWorkContext _unity;
        /// <summary>
        /// Warehouse configuration used to open the container for the receipt serial, receipt and
        /// shipping queries.
        /// </summary>
        protected WHConfigQueryDTO _dataWh;
        /// <summary>
        /// Warehouse configuration for the database holding sku_tc_qr; both the QR read and the
        /// flag update open their containers from it.
        /// </summary>
        protected WHConfigQueryDTO _qrWh;
        /// <summary>
        /// Optional owner filter; when null or empty, GetQRDatas adds no owner condition and rows
        /// for all owners are read.
        /// </summary>
        protected List<string> _ownerIds;
        /// <summary>
        /// Batch size used by GroupByPushSize; a value of zero or less yields no batches, so
        /// nothing is posted.
        /// </summary>
        int _pushPageSize;
        string _pushUrl;
        /// <summary>
        /// Sent inside every request body, and replaced by ****** in the logged copy of the body.
        /// </summary>
        protected string token;

        public virtual void PushDatas()
        {
            // BuildPushDatas is implemented by each subclass and returns null when nothing
            // qualifies; both null and an empty list end the run here.
            var datas = BuildPushDatas();
            if (datas == null || !datas.Any())
            {
                LogEx.LogInfo($"仓库id【{_dataWh.WH_ID}】，【{nowType}】,没有需要推送的数据");
                return;
            }
            LogEx.LogInfo($"推送数据:【{nowType}】");
            //转PUSH分批次
            var pushDatas = GroupByPushSize(datas);
            // Each batch has its own try block, so a failed post or update is logged and the loop
            // moves on to the next batch; rows of a failed post keep FLAG 'N' and still match the
            // selection on the next call.
            foreach (var items in pushDatas)
            {
                try
                {
                    LogEx.LogInfo($"开始推送数据:【{nowType}】,{string.Join(",", items.Select(s => s.KEY_ID).ToArray())}");

                    //转换为 Dictionary
                    var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(new { token = token, data = items.Select(s => (Dictionary<string, object>)s.DATAS).ToList() });
                    // Throws when the reply status is not "00", which skips the success log and
                    // the flag update below for this batch.
                    SendDataAsync(jsonStr);
                    LogEx.LogInfo($"开始推送数据:【{nowType}】,{string.Join(",", items.Select(s => s.KEY_ID).ToArray())}成功");
                    //推送成功后更新推送标记
                    UpdateQrPushFlag(items.Select(s => s.KEY_ID).ToList(), GetState());
                    LogEx.LogInfo($"更新QR数据推送标记:【{nowType}】成功");
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
            }
            LogEx.LogInfo($"推送数据:【{nowType}】完成");
        }

        /// <summary>
        /// 最大推送数量
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<List<SyncLFQRPushDataClass>> GroupByPushSize(List<SyncLFQRPushDataClass> datas)
        {
            // Splits datas into consecutive slices of _pushPageSize, keeping order. Example: 250
            // rows with size 100 give slices of 100, 100 and 50, and the short slice ends the
            // loop. With exactly 200 rows the third Skip returns nothing and the empty check ends
            // it. Errors are logged and the slices built so far are returned.
            List<List<SyncLFQRPushDataClass>> list = new List<List<SyncLFQRPushDataClass>>();
            int index = 0;
            try
            {
                while (true)
                {
                    //获取下一份
                    var nowList = datas.Skip(index * _pushPageSize).Take(_pushPageSize).ToList();
                    if (nowList == null || !nowList.Any())
                    {
                        break;
                    }
                    list.Add(nowList);
                    if (nowList.Count < _pushPageSize)
                    {
                        break;
                    }
                    index++;
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
            return list;
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="service"></param>
        public void SetParam(SyncLFQRPushService service)
        {
            // Copies configuration from an already configured service, including the private
            // fields, which are reachable because both instances are of this class; the lists and
            // config objects are shared by reference, not cloned.
            this._ownerIds = service._ownerIds;
            this._pushPageSize = service._pushPageSize;
            this._pushUrl = service._pushUrl;
            this._dataWh = service._dataWh;
            this._qrWh = service._qrWh;
            this.token = service.token;
        }

        public void SetParam(List<string> ownerIds, int pushPageSize, string pushUrl, WHConfigQueryDTO _dataWh, WHConfigQueryDTO _qrWh, string token)
        {
            // Must run before PushDatas or any query helper, since the helpers and SendDataAsync
            // read these fields.
            this._ownerIds = ownerIds;
            this._pushPageSize = pushPageSize;
            this._pushUrl = pushUrl;
            this._dataWh = _dataWh;
            this._qrWh = _qrWh;
            this.token = token;
        }

        /// <summary>
        /// 根据owner ID组获取二维码数据
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        protected List<sku_tc_qr> GetQRDatas(SearchParameters param)
        {
            // The owner condition is appended to the caller's param, so reusing one param object
            // across calls would add it again.
            if (_ownerIds != null && _ownerIds.Any())
            {
                param.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.InList,
                    Value = _ownerIds.ToArray()
                });
            }
            List<sku_tc_qr> list = new List<sku_tc_qr>();

            // The local _unity hides the field of the same name; the container is built from _qrWh
            // and disposed when the method returns.
            using (var _unity = UnityTool.GetCreateChildContainer(_qrWh))
            {
                var rep = _unity.Resolve<CrudRepositoryBase>();
                // Pages of 1000 sorted by QR_NUMBER ascending give a fixed order for paging; the
                // loop stops on an empty page or a page shorter than 1000. Example: 2500 matches
                // read pages of 1000, 1000 and 500 and stop; 2000 matches read a third, empty page
                // and stop.
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                param.PageInfo.SortField = nameof(sku_tc_qr.QR_NUMBER) + " ASC";
                while (true)
                {
                    // .Result blocks the calling thread until the page is loaded, so the method is
                    // synchronous throughout.
                    var qrList = rep.GetByPageAsync<sku_tc_qr>(param).Result;
                    if (qrList == null || !qrList.Any())
                    {
                        break;
                    }
                    list.AddRange(qrList);
                    if (qrList.Count() < 1000)
                    {
                        break;
                    }
                    param.PageInfo.CurrentPage += 1;
                }
                return list;
            }

        }

        /// <summary>
        /// 根据条码号获取收货验收单条码详情
        /// </summary>
        /// <param name="serialNos"></param>
        /// <returns></returns>
        protected List<receipt_serial_detail> GetSerialDatas(List<string> serialNos)
        {
            List<receipt_serial_detail> list = new List<receipt_serial_detail>();
            int index = 0;
            //一次查询数量
            int querySize = 1000;
            // Queries receipt_serial_detail from the _dataWh database in chunks of 1000 serial
            // numbers per Contains query. Example: 2300 numbers run queries for 1000, 1000 and
            // 300, and the short chunk ends the loop. Numbers with no row add nothing, and a
            // number with several rows adds all of them.
            using (var _unity = UnityTool.GetCreateChildContainer(_dataWh))
            {
                var rep = _unity.Resolve<CrudRepositoryBase>();
                while (true)
                {
                    //获取下一份
                    var nowSerialNos = serialNos.Skip(index * querySize).Take(querySize).ToList();
                    if (nowSerialNos == null || !nowSerialNos.Any())
                    {
                        break;
                    }
                    var serialDatas = rep.GetByQueryAsync<receipt_serial_detail>(q => nowSerialNos.Contains(q.SERIAL_NO)).Result;
                    list.AddRange(serialDatas);
                    if (nowSerialNos.Count < 1000)
                    {
                        break;
                    }
                    index++;
                }
                return list;
            }
        }

        /// <summary>
        /// Reads every v_receipt_list row matching param from the _dataWh database, paging by 1000
        /// in RECEIPT_ID order and stopping on an empty or short page, as GetQRDatas does but
        /// without an owner condition.
        /// </summary>
        protected List<v_receipt_list> GetReceiptDatas(SearchParameters param)
        {
            List<v_receipt_list> list = new List<v_receipt_list>();
            using (var _unity = UnityTool.GetCreateChildContainer(_dataWh))
            {
                var rep = _unity.Resolve<CrudRepositoryBase>();
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                param.PageInfo.SortField = nameof(v_receipt_list.RECEIPT_ID) + " ASC";
                while (true)
                {
                    var qrList = rep.GetByPageAsync<v_receipt_list>(param).Result;
                    if (qrList == null || !qrList.Any())
                    {
                        break;
                    }
                    list.AddRange(qrList);
                    if (qrList.Count() < 1000)
                    {
                        break;
                    }
                    param.PageInfo.CurrentPage += 1;
                }
                return list;
            }
        }

        /// <summary>
        /// Reads every v_shipping_list row matching param from the _dataWh database, paging by 1000
        /// in SHIPPING_ORDER_ID order and stopping on an empty or short page.
        /// </summary>
        protected List<v_shipping_list> GetShippingDatas(SearchParameters param)
        {
            List<v_shipping_list> list = new List<v_shipping_list>();
            using (var _unity = UnityTool.GetCreateChildContainer(_dataWh))
            {
                var rep = _unity.Resolve<CrudRepositoryBase>();
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                param.PageInfo.SortField = nameof(v_shipping_list.SHIPPING_ORDER_ID) + " ASC";
                while (true)
                {
                    var qrList = rep.GetByPageAsync<v_shipping_list>(param).Result;
                    if (qrList == null || !qrList.Any())
                    {
                        break;
                    }
                    list.AddRange(qrList);
                    if (qrList.Count() < 1000)
                    {
                        break;
                    }
                    param.PageInfo.CurrentPage += 1;
                }
                return list;
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="jsonStr"></param>
        protected void SendDataAsync(string jsonStr)
        {
            LogEx.LogInfo($"PostUrl:{_pushUrl}");
            // The logged copy replaces the token with ******, while the body posted below still
            // contains it.
            ScopedTask.Run(taskUnity =>
            {
                LogPostData(string.IsNullOrEmpty(token) ? jsonStr : jsonStr.Replace(token, "******"));
            });
            // 6000000000 ticks of 100 nanoseconds give a 600-second (10-minute) timeout; a new
            // HttpClient is created and disposed on each call.
            using var req = new HttpClient() { Timeout = new TimeSpan(6000000000L) };
            var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
            // The method blocks on .Result for both the post and the reply body, so it returns
            // only after the server has answered.
            var res = req.PostAsync(_pushUrl, content).Result;
            string str = res.Content.ReadAsStringAsync().Result;
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(str);
            LogEx.LogInfo(string.Format("推送数据返回结果：{0}", result));
            // The reply must be JSON with a string status of "00"; any other value throws with the
            // raw reply text, which PushDatas catches per batch.
            if (result.Value<string>("status") != "00")
            {
                throw new Exception($"发送数据失败:" + str);
            }
        }

        /// <summary>
        /// 日志文件备注大小
        /// </summary>
        /// <param name="logstr"></param>
        private void LogPostData(string logstr)
        {
            // Splits long bodies into log lines of at most 5000 characters, each prefixed with the
            // line count and the line number. Example: 12000 characters give pagesize 12000/5000+1
            // = 3 lines of 5000, 5000 and 2000. At exactly 10000 the count is also 3, but the
            // third pass finds index 10000 at the end and returns. Bodies of 5000 or fewer
            // characters, empty or null, are logged as one line.
            int index = 0;
            //每次显示日志字符大小
            int size = 5000;

            if (!string.IsNullOrEmpty(logstr) && logstr.Length > size)
            {
                int pagesize = logstr.Length / size + 1;
                for (int p = 0; p < pagesize; p++)
                {
                    if (index >= logstr.Length)
                    {
                        return;
                    }
                    if (logstr.Length > index + size)
                    {
                        LogEx.LogInfo(string.Format("PostData{0}-->{1}: {2}", pagesize, p + 1, logstr.Substring(index, size)));
                    }
                    else
                    {
                        LogEx.LogInfo(string.Format("PostData{0}-->{1}: {2}", pagesize, p + 1, logstr.Substring(index)));
                    }
                    index += size;
                }
            }
            else
            {
                LogEx.LogInfo("PostData:" + logstr);
            }
        }

        /// <summary>
        /// 更新推送标记
        /// </summary>
        /// <param name="qrNumbers"></param>
        /// <param name="state"></param>
        public void UpdateQrPushFlag(List<String> qrNumbers, string state = null)
        {
            // Sets FLAG to 'Y', and STATE when state is not blank, for the given QR numbers in
            // UPDATE batches of 1000, all inside one ReadCommitted transaction so that a failure
            // in any batch rolls back every batch.
            int index = 0;
            int querySize = 1000;
            using (var _unity = UnityTool.GetCreateChildContainer(_qrWh))
            {
                CrudRepositoryBase rep = _unity.Resolve<CrudRepositoryBase>();
                var uw = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                //创建事务
                using (var transaction = uw.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        while (true)
                        {
                            //获取下一份
                            var nowRes = qrNumbers.Skip(index * querySize).Take(querySize).ToList();
                            // An empty qrNumbers list ends the loop at once and commits a
                            // transaction that changed nothing.
                            if (nowRes == null || !nowRes.Any())
                            {
                                break;
                            }
                            // Each number has backslashes and single quotes doubled, and null
                            // becomes an empty string, before being joined into the quoted IN
                            // list. Example: the batch a and b'c produces where qr_number in
                            // ('a','b''c').
                            var safeRes = nowRes.Select(s => (s ?? "").Replace("\\", "\\\\").Replace("'", "''"));
                            var sql = $@"update sku_tc_qr set flag='Y' {(string.IsNullOrWhiteSpace(state) ? "" : ",STATE=" + state)} where qr_number in ('{string.Join("','", safeRes)}')";
                            rep.ExecuteSqlCommand(sql);
                            index++;
                        }
                        //提交事务
                        uw.Commit();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                        uw.Reset();
                        transaction.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// 获取当前数据请求的状态
        /// </summary>
        /// <returns></returns>
        public virtual string GetState()
		{
            // The base returns null, so UpdateQrPushFlag changes only FLAG; an override that
            // returns a value also makes it write STATE.
            return null;
		}
    }

    /// <summary>
    /// V类数据
    /// </summary>
    public partial class VQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// 当前要推送的ID集合
        /// </summary>
        List<sku_tc_qr> nowPushDatas;

        /// <summary>
        /// 获取当前加载数据参数
        /// </summary>
        /// <returns></returns>
        private SearchParameters GetNowSearchParam()
        {
            //加载最新的可用当前数据
            var param = new SearchParameters();
            // Selects rows with STATE 'V' or 'VS', since nowType is set to 'V' before this runs,
            // together with FLAG 'N'.
            param.QueryModel.Items.Add(
                new ConditionItem()
                {
                    Field = nameof(sku_tc_qr.STATE),
                    Method = QueryMethod.InList,
                    Value = new string[] { nowType, "VS" }
                }
            );
            param.QueryModel.Items.Add(
                new ConditionItem()
                {
                    Field = nameof(sku_tc_qr.FLAG),
                    Method = QueryMethod.EqualTo,
                    Value = "N"
                }
            );
            return param;
        }

        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            // nowType must be set first, because GetNowSearchParam and the log lines read it.
            nowType = "V";
            LoadCheckPushData();
            if (nowPushDatas == null || !nowPushDatas.Any())
            {
                return null;
            }
            return BuildNowPushData();
        }

        /// <summary>
        /// 加载太多，加载当前需要的数据
        /// </summary>
        private void LoadCheckPushData()
        {
            // Replaces nowPushDatas on every call, so rows from a previous run are not carried
            // over.
            var nowQRDatas = GetQRDatas(GetNowSearchParam());
            nowPushDatas = nowQRDatas;
            LogEx.LogInfo($"获取到{nowType},数据:{nowQRDatas.Count}");
        }
    }

    /// <summary>
    /// W类数据
    /// </summary>
    public partial class WQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// 当前要推送的ID集合
        /// </summary>
        List<sku_tc_qr> nowPushDatas;
        /// <summary>
        /// 获取当前加载数据参数
        /// </summary>
        /// <returns></returns>
        private SearchParameters GetNowSearchParam()
        {
            //加载最新的可用当前数据
            var param = new SearchParameters();
            // Unlike the V variant, this matches only STATE equal to 'W', together with FLAG 'N'.
            param.QueryModel.Items.Add(
                new ConditionItem()
                {
                    Field = nameof(sku_tc_qr.STATE),
                    Method = QueryMethod.EqualTo,
                    Value = nowType
                }
            );
            param.QueryModel.Items.Add(
               new ConditionItem()
               {
                   Field = nameof(sku_tc_qr.FLAG),
                   Method = QueryMethod.EqualTo,
                   Value = "N"
               }
           );
            return param;
        }

        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            // Set before loading, because the search condition and the log lines read nowType.
            nowType = "W";
            LoadCheckPushData();
            if (nowPushDatas == null || !nowPushDatas.Any())
            {
                return null;
            }
            return BuildNowPushData();
        }

        /// <summary>
        /// 加载太多，加载当前需要的数据
        /// </summary>
        private void LoadCheckPushData()
        {
            var nowQRDatas = GetQRDatas(GetNowSearchParam());
            nowPushDatas = nowQRDatas;
            LogEx.LogInfo($"获取到{nowType},数据:{nowQRDatas.Count}");
        }

        /// <summary>
        /// 生成推送的数据
        /// </summary>
        /// <returns></returns>
        private List<SyncLFQRPushDataClass> BuildNowPushData()
        {
            List<SyncLFQRPushDataClass> data = new List<SyncLFQRPushDataClass>();
            DateTime parseDate = DateTime.MinValue;

            // QR numbers double as the serial numbers looked up in the receipt serial detail.
            List<string> qrNumbers = this.nowPushDatas.Select(a => a.QR_NUMBER).ToList();

            List<receipt_serial_detail> serialDatas = this.GetSerialDatas(qrNumbers);
            #region MyRegion
            // Rows whose QR number has no receipt serial row are logged and dropped, so they are
            // neither posted nor flagged and stay at FLAG 'N'.
            if (qrNumbers.Any(w => !serialDatas.Select(s => s.SERIAL_NO).Contains(w)))
            {
                LogEx.LogInfo($"仓库id:【{_dataWh.WH_ID}】,QR_NUMBER:{string.Join(",", string.Join(",", qrNumbers.Where(w => !serialDatas.Select(s => s.SERIAL_NO).Contains(w)).ToArray()))} 的入库序列号不存在");

                this.nowPushDatas = this.nowPushDatas.Where(w => serialDatas.Select(s => s.SERIAL_NO).Contains(w.QR_NUMBER)).ToList();
            }
            #endregion
            foreach (sku_tc_qr item in nowPushDatas)
            {
                // After the filter above, every remaining row has a match; if several serial rows
                // share the number, the first is used.
                var serial = serialDatas.FirstOrDefault(a => a.SERIAL_NO == item.QR_NUMBER);
                Dictionary<string, object> datas = new Dictionary<string, object>();
                datas["qr"] = item.QR_NUMBER;
                datas["roll"] = item.ROLL;
                // Date fields keep only the day, with the time written as 00:00:00; a null date is
                // sent as null in the JSON.
                datas["roll_date"] = item.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                // Every row is posted as a quantity of 1 with qr_type B, whatever its state.
                datas["qty"] = 1;
                datas["qr_type"] = "B";
                datas["qr_status"] = item.STATE;
                datas["line"] = item.LINE;
                datas["work_order"] = item.PRODUCTION_NUMBER;
                datas["sku_id"] = item.SKU_ID;
                datas["sku_name"] = item.SKU_NAME;
                datas["produce_date"] = serial?.PRODUCE_DATE?.ToString("yyyy-MM-dd 00:00:00");
                // WORK_TIME and REWORK_TIME are strings; a value that fails to parse, or parses to
                // DateTime.MinValue, is sent as an empty string. Both lines reuse parseDate, and
                // each TryParse overwrites it.
                datas["work_time"] = DateTime.TryParse(item.WORK_TIME, out parseDate) && parseDate != DateTime.MinValue ? parseDate.ToString("yyyy-MM-dd 00:00:00") : "";
                datas["rework_time"] = DateTime.TryParse(item.REWORK_TIME, out parseDate) && parseDate != DateTime.MinValue ? parseDate.ToString("yyyy-MM-dd 00:00:00") : "";
                datas["external_lot"] = serial?.EXTERNAL_LOT;
                datas["tid"] = serial?.LOT_ATTR03;
                datas["case_id"] = serial?.CASE_ID;
                datas["sscc"] = serial?.LOT_ATTR13;
                // KEY_ID carries the QR number, so PushDatas can flag exactly the rows of a batch
                // that was posted.
                data.Add(new SyncLFQRPushDataClass() { KEY_ID = item.QR_NUMBER, DATAS = datas });
            }

            return data;
        }
    }
}
