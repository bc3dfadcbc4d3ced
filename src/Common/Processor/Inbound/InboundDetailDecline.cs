/*
 * Records rejected quantities against the current receipt detail. Decline validates the input and
 * ensures a UDF row exists. It then either merges reason codes and quantities into parallel comma
 * lists in RD_UDF9 and RD_UDF10, with 1-based indexed remarks in RD_REMARK, or, when
 * IsOnlyRecordLast is set, stores just the first decline's type and remark. In both modes the
 * summed quantity is added to the detail's REJECTED_QTY and the order's TOTAL_REJECTED_QTY. The
 * unit of work is committed unless SetIsAutoCommit(false) was called, and Init must run before
 * Decline.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 备货单明细报损
    /// </summary>
    public class InboundDetailDecline : InboundDetail, IInboundDetailDecline
    {
        /// <summary>
        /// Defaults to true. Setting it false leaves the commit to the caller, who can then group
        /// several declines in one unit of work.
        /// </summary>
        private bool _isAutoCommit;

        public InboundDetailDecline(IWmsWorkContext unity) :base(unity)
        {
            _isAutoCommit = true;
        }

        /// <summary>
        /// 处理参数
        /// </summary>
        private ReceiptDeclineOptions _options;
        /// <summary>
        ///决策参数，如有默认参数(不传则不修改)
        /// </summary>
        public ReceiptDeclineOptions Options
        {
            // Returns default options when none were set, and SetOptions(null) brings the defaults
            // back on the next read.
            get
            {
                if (_options == null)
                {
                    _options = new ReceiptDeclineOptions();
                }
                return _options;
            }
        }


        /// <summary>
        /// Because .* is greedy, group 1 spans from the first "(" to the last ")". For
        /// "(1:wet)(2:torn)" it holds the whole string, which the loop below then splits.
        /// </summary>
        private readonly string remarkRegexTemplate = @"(\(\d+:.*\))+";
        /// <summary>
        /// For "2:torn" this gives group 1 = "2" and group 2 = "torn".
        /// </summary>
        private readonly string remarkContentRegexTemplate = @"(\d+):(.*)";


        /// <summary>
        /// 设置处理参数
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(ReceiptDeclineOptions options)
        {
            _options = options;
        }
        /// <summary>
        /// 拒绝收货
        /// </summary>
        public void Decline(List<ReceiptDetailDeclineDTO> declines)
        {
            CheckExist();
            // Validation runs before any UDF row is inserted, so bad input changes nothing.
            CheckQty(declines);

            receipt_detail_udf udf = Udf;

            if(udf == null)
            {
                // The new row carries the detail's keys, and the fields set below are written to
                // this same instance.
                udf = new receipt_detail_udf { RECEIPT_ID = Detail.RECEIPT_ID, LINE_ID = Detail.LINE_ID };
                Repo.Insert(udf);
            }

            if (!Options.IsOnlyRecordLast)
            {
                //解析原来的拒绝原因列表，如果存在于declines，则相加，否则添加到declines
                List<ReceiptDetailDeclineDTO> difCodes = new List<ReceiptDetailDeclineDTO>();

                if (!string.IsNullOrEmpty(udf.RD_UDF9))
                {
                    string[] types = udf.RD_UDF9.Split(',');
                    // Assumes RD_UDF10 is present whenever RD_UDF9 is non-empty.
                    string[] values = udf.RD_UDF10.Split(',');

                    // When the two lists differ in length only the positions present in both
                    // lists are kept, and the new declines are still added.
                    if (types.Length > 0 && values.Length > 0)
                    {
                        for (int i = 0; i < Math.Min(types.Length, values.Length); i++)
                        {
                            decimal declineQty = decimal.Zero;
                            // Unparsable or non-positive quantities are dropped, which renumbers
                            // the list. For example, types "A,B,C" with values "2,x,3" give [A:2,
                            // C:3].
                            if (decimal.TryParse(values[i], out declineQty) && declineQty > decimal.Zero)
                            {
                                difCodes.Add(new ReceiptDetailDeclineDTO { DeclineType = types[i], Qty = declineQty });
                            }
                        }

                        if (!string.IsNullOrEmpty(udf.RD_REMARK))
                        {
                            var patternAll = Regex.Match(udf.RD_REMARK, remarkRegexTemplate);
                            if (patternAll.Success && patternAll.Groups.Count == 2)
                            {
                                string remarks = patternAll.Groups[1].Value;
                                while (remarks.Length > 0)
                                {
                                    int indexStart = remarks.IndexOf("(");
                                    int indexEnd = remarks.IndexOf(")");
                                    // Stops when no "(" remains or a ")" comes before the next
                                    // "(".
                                    if (indexStart < 0 || indexStart > indexEnd)
                                    {
                                        break;
                                    }
                                    string content = remarks.Substring(indexStart + 1, indexEnd - indexStart - 1);
                                    remarks = remarks.Substring(indexEnd + 1);
                                    var pattern = Regex.Match(content, remarkContentRegexTemplate);
                                    if (pattern.Success && pattern.Groups.Count == 3)
                                    {
                                        int index = Convert.ToInt32(pattern.Groups[1].Value);
                                        // Remark indexes are 1-based. An index of 0 or beyond the
                                        // list is ignored, and "(2:torn)" sets the remark of
                                        // difCodes[1].
                                        if (index <= difCodes.Count && index > 0)
                                        {
                                            difCodes[index - 1].Remark = pattern.Groups[2].Value; //设置备注信息
                                        }
                                    }
                                }
                            }
                        }

                        List<string> sameTypes = new List<string>();
                        foreach (var item in difCodes)
                        {
                            // A stored type that appears in the new declines has its quantities
                            // summed and its remarks comma-joined. For example, A:2 "wet" plus A:3
                            // "dent" gives A:5 "wet,dent".
                            var fd = declines.FirstOrDefault(n => n.DeclineType == item.DeclineType);
                            if (fd != null)
                            {
                                sameTypes.Add(fd.DeclineType);
                                item.Qty += fd.Qty;

                                if(!string.IsNullOrEmpty(fd.Remark))
                                {
                                    item.Remark = $"{item.Remark}{(string.IsNullOrEmpty(item.Remark)?string.Empty:",")}{fd.Remark}";
                                }
                            }
                        }

                        // New types are appended after the stored ones, in the order they were
                        // supplied.
                        difCodes.AddRange(declines.Where(n => !sameTypes.Contains(n.DeclineType)));
                    }
                }
                else
                {
                    // With nothing stored yet, the new declines are written as given, and remark
                    // indexes follow their order.
                    difCodes = declines;
                }

                // For example, [A:5 "wet", B:1] is written as "A,B", "5,1" and "(1:wet)".
                udf.RD_UDF9 = BulidDecline(difCodes.Select(n => n.DeclineType));
                var qtyCollection = difCodes.Select(n => n.Qty);
                udf.RD_UDF10 = BulidDecline(qtyCollection);
                udf.RD_REMARK = BulidDeclineRemark(difCodes);
            }
            else
            {
                // Only the first decline's type and remark are kept, and RD_UDF9 and RD_UDF10 are
                // left unchanged. The quantity sum below still includes every decline.
                var decline = declines.First();
                udf.RD_REMARK = decline.Remark;
                Detail.DAMAGE_REASON_SC = decline.DeclineType;
            }

            BaseService.AutoFillModelData(udf);

            // For example, declines of 3 and 2 add 5 to both the detail and the order, with a null
            // starting value counted as 0.
            var qty = declines.Sum(n => n.Qty);
            Detail.REJECTED_QTY = Detail.REJECTED_QTY.GetValueOrDefault() + qty;
            // Options was already read above, so _options is non-null here and only IsRecordUser
            // decides.
            if (_options != null && _options.IsRecordUser)
            {
                udf.RD_UDF7 = UserContext.GetLoginUser()?.UserID;
                udf.RD_UDF8 = DateTime.Now.ToDateTime();
            }
            BaseService.AutoFillModelData(Detail);


            // Order is loaded through the detail's RECEIPT_ID on first use.
            Order.TOTAL_REJECTED_QTY = Order.TOTAL_REJECTED_QTY.GetValueOrDefault() + qty;
            BaseService.AutoFillModelData(Order);

            if (_isAutoCommit)
            {
                UnitofWork.Commit();
            }
        }



        /// <summary>
        /// 构造报损原因备注
        /// </summary>
        /// <param name="declines"></param>
        /// <returns></returns>
        private string BulidDeclineRemark(List<ReceiptDetailDeclineDTO> declines)
        {
            StringBuilder sb = new StringBuilder();

            int index = 0;
            foreach (var decline in declines)
            {
                ++index;                
                // The index advances for every entry, including those without a remark, so remark
                // numbers stay aligned with positions in RD_UDF9. For example, [A, B "torn"] gives
                // "(2:torn)".
                if (!string.IsNullOrEmpty(decline.Remark))
                {
                    sb.AppendFormat("({0}:{1})", index, decline.Remark);
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// 构造报损原因
        /// </summary>
        /// <param name="declines"></param>
        /// <returns></returns>
        private string BulidDecline<T>(IEnumerable<T> declines)
        {
            // Values are joined using their string forms, so positions in the type list and the
            // quantity list correspond one to one.
            return string.Join(",", declines);
        }

        /// <summary>
        /// 构造报损数量
        /// </summary>
        /// <param name="declines"></param>
        /// <returns></returns>
        private decimal BulidDeclineQty(IEnumerable<decimal> declines)
        {
            return declines.Sum(s=>s);
        }

        private void CheckQty(List<ReceiptDetailDeclineDTO> declines)
        {
            // An empty or null list is rejected, as is any entry whose quantity is zero or below,
            // so a single bad entry rejects the whole call.
            if (declines == null || declines.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Inbound_000002"));
            }

            if (declines.Any(n => n.Qty <= decimal.Zero))
            {
                throw new BusinessException(C.R("Processor_Inbound_000003"));
            }
        }

        public void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }
    }

}
