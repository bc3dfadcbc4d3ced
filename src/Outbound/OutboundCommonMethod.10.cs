/*
 * Derives one wave status code from the process records of a wave's orders, each record carrying
 * the operation step it runs and a process status. For one step, the code filters the records of
 * that step and sorts them into three outcomes. If all of them are Complete, it returns the full
 * status. If only some are Processing or Complete, it returns the partial status. If the step has
 * no records, or none of them are Processing or Complete, it gives no result. A status value
 * limits the check to the step whose text it matches; without one, steps are scanned in a fixed
 * priority order. New is returned when nothing decides.
 */
using Panda.DynamicWebApi.Attributes;

using Quantum.FrameWorkCore.BaseClass.Service;

using SCM.Contract.Common.Filter;

using SCM.Contract.ProcessCore.EntityKey.Container;

using SCM.Contract.ProcessCore.EntityKey.Customer;

using SCM.Contract.ProcessCore.EntityKey.ItemInfo;

using SCM.Contract.ProcessCore.EntityKey.OrderRule;

using SCM.WMS7.DTO.Dashboard;

using SCM.WMS7.DTO;

using SCM.WMS7.DTO.Enum;

using SCM.WMS7.DTO.InBoundDTO;

using SCM.WMS7.DTO.OutBoundDTO;

using SCM.WMS7.DTO.PrivateKey;

using SCM.WMS7.Model.EntityRepository.ProcessCore.Outbound.ShippingProcess;

using SCM.WMS7.Model.EntityRepository.ProcessCore.Outbound.ShippingProcessList;

using SCM.WMS7.Model.EntityRepository.ProcessCore.Outbound.ShippingProcessListDetial;

using SCM.WMS7.Model.Models.PrivateKey;

using SCM.WMS7.Model.Models;

using SCM.WMS7.Service;

using SCM.WMS7.Service.Inbound;


using System;

using System.Collections.Generic;

using System.Data.Common;

using System.Linq;




namespace SCM.WMS7.Service.Outbound

{
    //出库公共方法

    public partial class OutboundCommonMethod : BaseService

    {

        /// <summary>
        /// Returns a WaveStatus code as an int. For example, three Pick records, two Complete and
        /// one Processing, with statusvalue equal to the text of OrderOptionStep.Pick, return
        /// PartPicked. The same list with an empty statusvalue also returns PartPicked, as long as
        /// no step earlier in the scan decides first.
        /// </summary>
        public int GetWaveStatus(List<shipping_process_list> orderprocessList = null, string statusvalue = "")

        {

            // A non-empty value selects the step-specific checks; null or empty falls to the
            // priority scan in the else branch.
            if (!string.IsNullOrEmpty(statusvalue))

            {

                // The value is compared with each step's ToString text, so only the block whose
                // text equals the value does any work. A value matching no step text reaches the
                // final return New.
                if (statusvalue == OrderOptionStep.Cancelled.ToString())

                {

                    // Only records whose executed step equals Cancelled count here, whatever other
                    // steps the wave holds.
                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Cancelled).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        // Cancelled has only a full outcome: if any Cancelled record is not
                        // Complete, no other block matches the value, so the result is New.
                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Cancelled;

                        }

                    }

                }

                // Closed behaves like Cancelled: it returns Closed only when every Closed record
                // is Complete, and New otherwise.
                if (statusvalue == OrderOptionStep.Closed.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Closed).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Closed;

                        }

                    }

                }

                // From Shipping onward each step has two outcomes, full and partial.
                if (statusvalue == OrderOptionStep.Shipping.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            // For example, four Shipping records that are all Complete give
                            // Shipped.
                            return WaveStatus.Shipped;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            // This is reached when at least one Shipping record is Processing or
                            // Complete but not all are Complete. If every record is in some other
                            // status, the block gives nothing and New follows.
                            return WaveStatus.PartShipped;

                        }

                    }

                }

                // The Hands step maps to Hands or PartHands by the same all-Complete and
                // any-progress tests.
                if (statusvalue == OrderOptionStep.Hands.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Hands;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            return WaveStatus.PartHands;

                        }

                    }

                }

                // The Review step maps to Reviewed or PartReviewed.
                if (statusvalue == OrderOptionStep.Review.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Reviewed;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            return WaveStatus.PartReviewed;

                        }

                    }

                }

                // The Pick step maps to Picked or PartPicked.
                if (statusvalue == OrderOptionStep.Pick.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Pick).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Picked;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            return WaveStatus.PartPicked;

                        }

                    }

                }

                // The Allocate step maps to Allocated or PartAllocated.
                if (statusvalue == OrderOptionStep.Allocate.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Allocate).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Allocated;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            return WaveStatus.PartAllocated;

                        }

                    }

                }

                // The Stockup step maps to Stockup or PartStockup.
                if (statusvalue == OrderOptionStep.Stockup.ToString())

                {

                    var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup).ToList();

                    if (selist != null && selist.Count > 0)

                    {

                        if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                        {

                            return WaveStatus.Stockup;

                        }

                        else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                        {

                            return WaveStatus.PartStockup;

                        }

                    }

                }

                // This is the fallback for a matched step with no records, or no progress, and for
                // a value that matches no step.
                return WaveStatus.New;

            }

            else

            {

                // The priority scan checks steps in a fixed order: Cancelled, Closed, Shipping,
                // Hands, Review, Pick, Allocate, Stockup. The first step that yields a status
                // wins, so the order sets the result. For example, Pick records all Complete plus
                // one Processing Shipping record give PartShipped, because Shipping is checked
                // before Pick.
                var selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Cancelled).ToList();

                if (selist != null && selist.Count > 0)

                {

                    // A fully complete cancellation outranks every other step. A partly complete
                    // one does not stop the scan, which moves on to Closed.
                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Cancelled;

                    }

                }

                // Closed is checked only after Cancelled gave no result, and only full completion
                // returns here.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Closed).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Closed;

                    }

                }

                // From here on, a step that has records, but none Processing or Complete, also
                // lets the scan continue to the next step in the list.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Shipped;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartShipped;

                    }

                }

                // Hands is checked after Shipping, so any progress in Shipping hides the Hands
                // state.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Hands;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartHands;

                    }

                }

                // Review is reached only when Cancelled, Closed, Shipping and Hands gave no
                // status.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Reviewed;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartReviewed;

                    }

                }

                // For example, two Pick records both Complete, with nothing decided above, give
                // Picked even if Allocate records are still Processing.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Pick).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Picked;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartPicked;

                    }

                }

                // Allocate is checked after Pick, so any Pick progress takes precedence over the
                // allocation state.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Allocate).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Allocated;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartAllocated;

                    }

                }

                // Stockup is the last step scanned, so it only decides when no step before it
                // showed full or partial progress.
                selist = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup).ToList();

                if (selist != null && selist.Count > 0)

                {

                    if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Count() == selist.Count)

                    {

                        return WaveStatus.Stockup;

                    }

                    else if (selist.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing || w.PROCESS_STATUS == ProcessStatus.Complete).Count() > 0)

                    {

                        return WaveStatus.PartStockup;

                    }

                }

                // The result is New when the list is empty, or when no record at any step is
                // Processing or Complete, apart from partly complete Cancelled or Closed records,
                // which never decide.
                return WaveStatus.New;

            }

        }

    }

}
