/*
 * Builds the entries of a single-date status bar for one record, picking a status-history table by
 * statusType. Each handled type loads a code-to-name dictionary through
 * CommonMethod.GetSysCodeDictonary and resolves a repository from a container built for the
 * warehouse config. With an id, the record's status rows are read in SEQ_NO order and each becomes
 * one StatusBarPara holding sequence, display name, actor and formatted execution time. Without an
 * id, some types list every dictionary entry as an empty template and others return nothing; a
 * blank or unknown type yields an empty list.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI.QtBarStandard;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        #region 状态栏 
        /// <summary>
        /// 获取单日期状态栏
        /// </summary>
        public List<StatusBarPara> GetSingleDateStatusBarConvert(string statusType, string id, RoleManage.DTO.WHConfigQueryDTO whConfigDto)
        {
            // The container comes from whConfigDto, so both the dictionaries and the repositories
            // resolved below read from the store that config selects; it is built before the blank
            // check, so it is created even when the method returns early.
            var unity = Tools.UnityTool.GetUnityContainer(whConfigDto);
            // The list starts empty and is only appended to; every exit returns it, never null.
            List<StatusBarPara> statusBarParas = new List<StatusBarPara>();
            // A null, empty or whitespace-only type returns the empty list without any lookup.
            if (string.IsNullOrWhiteSpace(statusType))
            {
                return statusBarParas;
            }

            // Types are matched exactly and case-sensitively; a type not listed falls through the
            // switch and returns the empty list.
            switch (statusType)
            {
                // With an id this branch shows the actual status history; with an empty id it
                // shows every defined status with no dates.
                case "VAS_CHARGE_STATUS":
                    {
                        // Keys of this dictionary are status codes as strings, matched below
                        // against STATUS.ToString().
                        var statusList = CommonMethod.GetSysCodeDictonary("VasChargeStatus", unity);
                        if (!string.IsNullOrEmpty(id))
                        {
                            // Rows are filtered to this charge id and sorted by SEQ_NO before
                            // mapping, so the bar order follows SEQ_NO, not insertion order.
                            var chargeStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.vas_charge_status>>().GetByQuery(sv => sv.VAS_CHARGE_ID.Equals(id), true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in chargeStatusList)
                            {
                                // Stays empty when the begin time is unset, so the UI gets an
                                // empty string rather than null.
                                var executedDate = string.Empty;
                                if (item.EXECUTE_B_DATE != null)
                                {
                                    // The format gives a four-digit year, two-digit month and day,
                                    // and a 24-hour time with seconds, separated by slashes and
                                    // colons.
                                    executedDate = item.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                // The dictionary name is used when the code is defined; otherwise
                                // the STATUS_NAME stored on the row is shown, so an undefined code
                                // such as 99 still shows its saved text. The same value fills date
                                // and showdate.
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            // With no id, one entry per dictionary item is produced, in the
                            // dictionary's enumeration order, with no actor.
                            foreach (var s in statusList)
                            {
                                // sort comes from int.Parse on the code key, so a key of "30"
                                // gives 30, while a non-numeric key throws FormatException.
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
                // Receivable invoices share the billing_invoice_status table and the
                // BillingInvoiceStatus dictionary with the BillingPayable case; only the
                // INVOICE_TYPE filter differs.
                case "BillingReceivable":
                    {
                        var statusList = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);
                        if (!string.IsNullOrEmpty(id))
                        {
                            // Both the invoice id and InvoiceType.Receivable must match, so
                            // payable rows under the same id are excluded.
                            var invoiceStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_invoice_status>>().GetByQuery(sv => sv.INVOICE_ID.Equals(id) && sv.INVOICE_TYPE == DTO.Enum.InvoiceType.Receivable, true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in invoiceStatusList)
                            {
                                var executedDate = string.Empty;
                                if (item.EXECUTE_DATE != null)
                                {
                                    executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            // Without an id the template is the full BillingInvoiceStatus list,
                            // the same one BillingPayable shows.
                            foreach (var s in statusList)
                            {
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
                // Statement types have no template mode: an empty id ends the case and the list
                // comes back empty.
                case "BillingRecStatementStatus":
                    {
                        if (string.IsNullOrEmpty(id))
                            break;

                        var statusList = CommonMethod.GetSysCodeDictonary("BillingRecStatementStatus", unity);
                        // This table is read through GetQueryableByQuery and keyed by ORDER_ID
                        // rather than a type-specific id column.
                        var invoiceStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_rec_statement_status>>().GetQueryableByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();
                        foreach (var item in invoiceStatusList)
                        {
                            // A row still in ProcessStatus.New shows no time even if EXECUTE_DATE
                            // holds one. Otherwise a null EXECUTE_DATE gives null through the ?.
                            // operator, not the empty string other branches use.
                            var executedDate = item.PROCESS_STATUS == DTO.Enum.ProcessStatus.New ? string.Empty : item.EXECUTE_DATE?.ToString("yyyy/MM/dd HH:mm:ss");
                            // Lookups here use STATUS_ID, and the fallback is STATUS_DESC instead
                            // of STATUS_NAME.
                            var status = item.STATUS_ID.ToString();
                            // The actor is EXECUTE_BY rather than UPDATED_BY as in the
                            // non-statement types.
                            statusBarParas.Add(new StatusBarPara()
                            {
                                sort = Convert.ToInt32(item.SEQ_NO),
                                status = statusList.ContainsKey(status) ? statusList[status] : item.STATUS_DESC,
                                by = item.EXECUTE_BY,
                                date = executedDate,
                                showdate = executedDate
                            });
                        }
                        break;
                    }
                // Mirrors the receivable statement case step for step, reading
                // billing_pay_statement_status and its own dictionary.
                case "BillingPayStatementStatus":
                    {
                        if (string.IsNullOrEmpty(id))
                            break;

                        var statusList = CommonMethod.GetSysCodeDictonary("BillingPayStatementStatus", unity);
                        // Rows match on ORDER_ID and are sorted by SEQ_NO like the receivable
                        // statement rows.
                        var invoiceStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_pay_statement_status>>().GetQueryableByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();
                        foreach (var item in invoiceStatusList)
                        {
                            // New rows get an empty time; other rows get the formatted
                            // EXECUTE_DATE, or null when it is unset.
                            var executedDate = item.PROCESS_STATUS == DTO.Enum.ProcessStatus.New ? string.Empty : item.EXECUTE_DATE?.ToString("yyyy/MM/dd HH:mm:ss");
                            var status = item.STATUS_ID.ToString();
                            statusBarParas.Add(new StatusBarPara()
                            {
                                sort = Convert.ToInt32(item.SEQ_NO),
                                status = statusList.ContainsKey(status) ? statusList[status] : item.STATUS_DESC,
                                by = item.EXECUTE_BY,
                                date = executedDate,
                                showdate = executedDate
                            });
                        }
                        break;
                    }
                // The dictionary name equals the type string here; an empty id returns the empty
                // list.
                case "ProductionStatistical":
                    {
                        if (string.IsNullOrEmpty(id))
                            break;

                        var productionStatus = CommonMethod.GetSysCodeDictonary("ProductionStatistical", unity);
                        // Rows belong to the production order given by id and are sorted by
                        // SEQ_NO.
                        var productionStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.production_statistical_status>>().GetByQuery(sv => sv.ORDER_ID.Equals(id), true).OrderBy(ob => ob.SEQ_NO).ToList();

                        foreach (var item in productionStatusList)
                        {
                            var executedDate = string.Empty;

                            // An unset EXECUTE_DATE leaves the entry's time as an empty string.
                            if (item.EXECUTE_DATE != null)
                            {
                                executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                            }

                            // Falls back to STATUS_NAME when the code is not defined in the
                            // ProductionStatistical dictionary.
                            statusBarParas.Add(new StatusBarPara()
                            {
                                sort = Convert.ToInt32(item.SEQ_NO),
                                status = !productionStatus.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : productionStatus[item.STATUS.ToString()],
                                by = item.UPDATED_BY,
                                date = executedDate,
                                showdate = executedDate
                            });
                        }
                        break;
                    }
                // In-transit is the only type whose two time fields differ: date carries the begin
                // time and showdate the end time.
                case "INTRANSIT_STATUS":
                    {
                        if (string.IsNullOrEmpty(id))
                            break;

                        // The dictionary is loaded only after the id check, so an empty id costs
                        // no lookup.
                        var statusList = CommonMethod.GetSysCodeDictonary("IntransitStatus", unity);
                        // Rows are selected by INTRANSIT_ID and sorted by SEQ_NO.
                        var intransitStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_intransit_status>>().GetByQuery(sv => sv.INTRANSIT_ID.Equals(id), true).OrderBy(ob => ob.SEQ_NO).ToList();

                        foreach (var item in intransitStatusList)
                        {
                            // Both times default to empty strings, so a started but unfinished
                            // step has a date and an empty showdate.
                            var executedDate = string.Empty;
                            var showdate = string.Empty;

                            if (item.EXECUTE_B_DATE != null)
                            {
                                // EXECUTE_B_DATE feeds date.
                                executedDate = item.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                            }
                            if (item.EXECUTE_E_DATE != null)
                            {
                                // EXECUTE_E_DATE feeds showdate, formatted the same way.
                                showdate = item.EXECUTE_E_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                            }

                            // showdate is the end time here, unlike every other type, where it
                            // copies date.
                            statusBarParas.Add(new StatusBarPara()
                            {
                                sort = Convert.ToInt32(item.SEQ_NO),
                                status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                by = item.UPDATED_BY,
                                date = executedDate,
                                showdate = showdate
                            });
                        }
                        break;
                    }
                // Contracts and rents read the same billing_contract_status table and
                // BillingContractStatus dictionary and are told apart only by CONTRACT_TYPE.
                case "BillingContract":
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
                            // CONTRACT_TYPE "10" selects this type's rows; rows of type "20" under
                            // the same id go to BillingRent.
                            var contractStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_contract_status>>().GetByQuery(sv => sv.CONTRACT_ID.Equals(id) && sv.CONTRACT_TYPE == "10", true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in contractStatusList)
                            {
                                var executedDate = string.Empty;
                                if (item.EXECUTE_DATE != null)
                                {
                                    executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            // The template for an empty id is the full BillingContractStatus list,
                            // identical to BillingRent's template.
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
                            foreach (var s in statusList)
                            {
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
                // Same logic as BillingContract except for the CONTRACT_TYPE filter value.
                case "BillingRent":
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
                            // Only rows with CONTRACT_TYPE "20" for the given contract id are
                            // shown.
                            var contractStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_contract_status>>().GetByQuery(sv => sv.CONTRACT_ID.Equals(id) && sv.CONTRACT_TYPE == "20", true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in contractStatusList)
                            {
                                var executedDate = string.Empty;
                                if (item.EXECUTE_DATE != null)
                                {
                                    executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            // With no id the rent bar lists all contract statuses, so the two
                            // templates cannot be told apart.
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
                            foreach (var s in statusList)
                            {
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
                // Payable invoices reuse the receivable logic with the opposite InvoiceType
                // filter.
                case "BillingPayable":
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);
                            // InvoiceType.Payable keeps receivable rows that share the same
                            // INVOICE_ID out of this bar.
                            var invoiceStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.billing_invoice_status>>().GetByQuery(sv => sv.INVOICE_ID.Equals(id) && sv.INVOICE_TYPE == DTO.Enum.InvoiceType.Payable, true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in invoiceStatusList)
                            {
                                var executedDate = string.Empty;
                                if (item.EXECUTE_DATE != null)
                                {
                                    executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            // Template mode uses the same BillingInvoiceStatus dictionary as
                            // BillingReceivable, so both give the same entries.
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);
                            foreach (var s in statusList)
                            {
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
                // With an id, the count plan's recorded statuses are shown; without one, all
                // defined count plan statuses.
                case "InvCountPlanStatus":
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var statusList = CommonMethod.GetSysCodeDictonary("InvCountPlanStatus", unity);
                            // Rows match INV_COUNT_PLAN_ID and are sorted by SEQ_NO; the sequence
                            // value becomes sort below.
                            var invoiceStatusList = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_plan_status>>().GetByQuery(sv => sv.INV_COUNT_PLAN_ID.Equals(id), true).OrderBy(ob => ob.SEQ_NO).ToList();
                            foreach (var item in invoiceStatusList)
                            {
                                var executedDate = string.Empty;
                                // An unset EXECUTE_DATE gives an empty time rather than null.
                                if (item.EXECUTE_DATE != null)
                                {
                                    executedDate = item.EXECUTE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                                }

                                // The dictionary name wins when STATUS is a known code; otherwise
                                // the stored STATUS_NAME is shown.
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = Convert.ToInt32(item.SEQ_NO),
                                    status = !statusList.ContainsKey(item.STATUS.ToString()) ? item.STATUS_NAME : statusList[item.STATUS.ToString()],
                                    by = item.UPDATED_BY,
                                    date = executedDate,
                                    showdate = executedDate
                                });
                            }
                        }
                        else
                        {
                            var statusList = CommonMethod.GetSysCodeDictonary("InvCountPlanStatus", unity);
                            // Each dictionary key must parse as an integer, since it becomes the
                            // entry's sort value.
                            foreach (var s in statusList)
                            {
                                statusBarParas.Add(new StatusBarPara()
                                {
                                    sort = int.Parse(s.Key),
                                    status = s.Value,
                                    date = string.Empty,
                                    showdate = string.Empty
                                });
                            }
                        }
                        break;
                    }
            }

            // The list holds entries from at most one case, in SEQ_NO order for history rows or
            // dictionary order for templates.
            return statusBarParas;
        }
        #endregion
    }
}
