/*
 * Validates imported ShippingOrderDetailImportDTO rows for a shipping-order import: each Check
 * method inspects the rows, appends a two-item List<object> of the offending row and a message
 * built from C.R with an Outbound_ key to the shared errorList, and then passes the whole list to
 * CheckErrorMsg. None of the methods clears errorList, so entries from an earlier check are still
 * present when a later one calls CheckErrorMsg. CheckOrderPack, CheckContainerStatus and
 * CheckOrderDetailSku read stored sku, pack_detail, shipping_container or shipping_order_detail
 * rows through _crud. CheckOrderPack and CheckOrderShippingOp also rewrite fields on the imported
 * rows, so any check run after them sees the changed values.
 */
namespace SCM.WMS7.Service
{
    public partial class ShippingService : SCM.WMS7.Service.IService.IShippingService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Converts each row's SHIPPED_QTY from pack units into base units by multiplying it by the
        /// PACK_QTY of the SKU's pack detail at the chosen level. A row is reported instead when no
        /// SKU or pack level is found, or when its quantity is not above zero.
        /// </summary>
        private void CheckOrderPack(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<object> errorList)
        {
            System.Collections.Generic.List<string> ownerids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ImporData, s => s.OWNER_ID)));
            System.Collections.Generic.List<string> skuids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ImporData, s => s.SKU_ID)));
            System.Collections.Generic.List<string> packids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ImporData, s => s.PACK_ID)));
            // The owner and SKU lists are filtered independently, so this can return owner/SKU
            // pairs that no imported row uses; the per-row lookup below therefore matches both
            // fields again.
            System.Collections.Generic.List<SCM.WMS7.Model.Models.sku> skuinfos = System.Linq.Enumerable.ToList(_crud.GetByQuery<SCM.WMS7.Model.Models.sku>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)));
            System.Collections.Generic.List<string> skupackids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(skuinfos, s => s.PACK_ID)));
            // All pack details for the matched SKUs are loaded in one query, and every level is
            // then picked from this in-memory list.
            System.Collections.Generic.List<SCM.WMS7.Model.Models.pack_detail> reuslt = _crud.GetByQuery<SCM.WMS7.Model.Models.pack_detail>(q => skupackids.Contains(q.PACK_ID));
            foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData)
            {
                // Matches on both SKU_ID and OWNER_ID, since skuinfos was loaded for several owners.
                SCM.WMS7.Model.Models.sku skumode = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(skuinfos, s => s.SKU_ID == item.SKU_ID && s.OWNER_ID == item.OWNER_ID));
                // Level "1" is the default pack level. Both this lookup and the ones below go
                // through skumode, so a SKU_ID missing from skuinfos, or a SKU with no matching
                // pack level, makes skumode or packoneinfo null, and the line is then reported
                // as an error.
                SCM.WMS7.Model.Models.pack_detail packoneinfo = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(reuslt, q => skumode != null && q.PACK_ID == skumode.PACK_ID && q.PACK_LEVEL == "1"));
                if (!string.IsNullOrEmpty(item.PACK_ID))
                {
                    // Only these two PACK_ID texts change the level, to "3" or "4". Any other
                    // non-empty text, like an empty one, keeps level "1".
                    if (item.PACK_ID.Trim() == Quantum.FrameWorkCore.WebUI.C.R("Outbound_000415"))
                    {
                        packoneinfo = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(reuslt, q => skumode != null && q.PACK_ID == skumode.PACK_ID && q.PACK_LEVEL == "3"));
                    }
                    else if (item.PACK_ID.Trim() == Quantum.FrameWorkCore.WebUI.C.R("Outbound_000416"))
                    {
                        packoneinfo = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(reuslt, q => skumode != null && q.PACK_ID == skumode.PACK_ID && q.PACK_LEVEL == "4"));
                    }
                }

                // Worked example: SHIPPED_QTY 2 with a level "3" PACK_QTY of 12 becomes 24. The
                // row is changed in place, and a zero or negative quantity is reported even when a
                // pack level was found.
                if (item.SHIPPED_QTY > 0 && packoneinfo != null)
                {
                    item.SHIPPED_QTY = item.SHIPPED_QTY * SCM.WMS7.Service.Common.CommonMethod.GetDecValue(packoneinfo.PACK_QTY);
                }
                else
                {
                    // The message is formatted with the order id and SKU id.
                    errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000417"), item.SHIPPING_ORDER_ID, item.SKU_ID) });
                }
            }
            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Requires a single SHIPPING_OP value across the whole import, not just within each order.
        /// </summary>
        private void CheckOrderShippingOpOne(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<object> errorList)
        {
            System.Collections.Generic.List<string> orderids1 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ImporData, s => s.SHIPPING_OP)));
            // Distinct compares the raw strings, so a null, an empty string and a value differing
            // only in spacing or case each count as separate values. When there is more than one,
            // every row is reported, not only the differing ones.
            if (orderids1.Count > 1)
            {
                foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData)
                {
                    errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000418")) });
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Fills in a default operation for rows without one, then requires all rows of each listed
        /// order to share a single SHIPPING_OP.
        /// </summary>
        private void CheckOrderShippingOp(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<string> orderids, System.Collections.Generic.List<object> errorList)
        {
            foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData)
            {
                // The default is written into the row itself, so the per-order comparison below,
                // and any later check that reads SHIPPING_OP, treats a blank cell as that default
                // value.
                if (string.IsNullOrEmpty(item.SHIPPING_OP))
                {
                    item.SHIPPING_OP = Quantum.FrameWorkCore.WebUI.C.R("Outbound_000411");
                }
            }

            foreach (string sid in orderids)
            {
                System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> data = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ImporData, q => (q.SHIPPING_ORDER_ID == sid)));
                System.Collections.Generic.List<string> orderids1 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(data, s => s.SHIPPING_OP)));
                // Example: an order with rows marked A and B is reported on each of its rows, with
                // "A,B" in the message. Order ids that have no imported rows produce an empty
                // group and no error.
                if (orderids1 != null && orderids1.Count > 1)
                {
                    foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in data)
                    {
                        errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000419"), sid, System.String.Join(",", orderids1.ToArray())) });
                    }
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Requires every row of an order to carry the same IS_CREATED_CONTAINER text. The
        /// comparison is on the raw string, so "Y", "y", " Y" and null are all treated as different
        /// values.
        /// </summary>
        private void CheckContainer(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<string> orderids, System.Collections.Generic.List<object> errorList)
        {
            foreach (string sid in orderids)
            {
                System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData1 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ImporData, q => (q.SHIPPING_ORDER_ID == sid)));
                System.Collections.Generic.List<string> orderids1 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ImporData1, s => s.IS_CREATED_CONTAINER)));
                if (orderids1 != null && orderids1.Count > 1)
                {
                    foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData1)
                    {
                        errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000420"), sid) });
                    }
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// For rows that ask for a container and name one, checks that all orders placed in that
        /// container belong to a single customer, using the customers listed in shippingList.
        /// </summary>
        private void CheckContainerCsut(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<SCM.WMS7.Model.Models.v_shipping_list> shippingList, System.Collections.Generic.List<object> errorList)
        {
            foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData)
            {
                if (!string.IsNullOrEmpty(item.IS_CREATED_CONTAINER))
                {
                    // The "Y" test upper-cases without trimming, while the keyed text is trimmed,
                    // so " Y" passes only if it matches the keyed value.
                    if (item.IS_CREATED_CONTAINER.ToUpper() == "Y" || item.IS_CREATED_CONTAINER.Trim() == Quantum.FrameWorkCore.WebUI.C.R("Outbound_000412"))
                    {
                        string iscaratedCont = string.IsNullOrEmpty(item.SHIPPING_CONTAINER_ID) ? "" : item.SHIPPING_CONTAINER_ID;
                        if (!string.IsNullOrEmpty(iscaratedCont))
                        {
                            // Every imported row with this container id contributes its order,
                            // including rows not flagged to create a container. Orders missing
                            // from shippingList add no customer.
                            System.Collections.Generic.List<string> shid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ImporData, s => s.SHIPPING_CONTAINER_ID == iscaratedCont), q => q.SHIPPING_ORDER_ID)));
                            System.Collections.Generic.List<string> cstids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(shippingList, s => shid.Contains(s.SHIPPING_ORDER_ID)), q => q.CUSTOMER_ID)));
                            // Example: if orders O1 (customer X) and O2 (customer Y) share
                            // container C1, each flagged row for C1 is reported with "C1" and
                            // "X,Y".
                            if (cstids != null && cstids.Count > 1)
                            {
                                errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000421"), iscaratedCont, System.String.Join(",", cstids.ToArray())) });
                            }
                        }
                    }
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Rejects containers that the import would create but that already exist with a status at
        /// or past Pick.
        /// </summary>
        private void CheckContainerStatus(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<SCM.WMS7.Model.Models.v_shipping_list> shippingList, System.Collections.Generic.List<object> errorList)
        {
            // Uses the same flag test as CheckContainerCsut and keeps only rows with a non-empty
            // container id, so the query covers just the containers the import asks to create.
            System.Collections.Generic.List<string> containerIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Where(ImporData, q => (!string.IsNullOrEmpty(q.IS_CREATED_CONTAINER) && (q.IS_CREATED_CONTAINER.ToUpper() == "Y" || q.IS_CREATED_CONTAINER.Trim() == Quantum.FrameWorkCore.WebUI.C.R("Outbound_000412")))), s => !string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID)), g => g.SHIPPING_CONTAINER_ID)));
            foreach (SCM.WMS7.Model.Models.shipping_container ctainer in System.Linq.Enumerable.ToList(_crud.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_container>(s => containerIds.Contains(s.SHIPPING_CONTAINER_ID), false)))
            {
                // The enum values are compared by their underlying numbers, so Pick and every
                // later status are rejected.
                if (ctainer.STATUS >= SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick)
                {
                    System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> tempdata = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ImporData, s => s.SHIPPING_CONTAINER_ID == ctainer.SHIPPING_CONTAINER_ID));
                    // One entry is added per container, attached to the first imported row that
                    // carries that container id, rather than one entry per row.
                    errorList.Add(new System.Collections.Generic.List<object> { tempdata[0], System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000422"), ctainer.SHIPPING_CONTAINER_ID) });
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Within each order, a request to create a container is allowed only when the order's
        /// operation trims to the Outbound_000410 value. Otherwise every row of the order is
        /// reported.
        /// </summary>
        private void CheckIsCreatedShippingContainer(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<string> orderids, System.Collections.Generic.List<object> errorList)
        {
            foreach (string sid in orderids)
            {
                System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData1 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ImporData, q => (q.SHIPPING_ORDER_ID == sid)));
                // Only the first non-empty value of each field is inspected. Mixed values within
                // one order are what CheckContainer and CheckOrderShippingOp report.
                string isCreated = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ImporData1, q => !string.IsNullOrEmpty(q.IS_CREATED_CONTAINER)), s => s.IS_CREATED_CONTAINER));
                string op = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ImporData1, q => !string.IsNullOrEmpty(q.SHIPPING_OP)), s => s.SHIPPING_OP));
                // Unlike the other container checks, this one trims before upper-casing, so " y "
                // counts as a request here.
                if (isCreated != null && (isCreated.Trim().ToUpper() == "Y" || isCreated.Trim() == Quantum.FrameWorkCore.WebUI.C.R("Outbound_000412")))
                {
                    // An order with no non-empty SHIPPING_OP yields a null op and is not reported.
                    if (op != null && op.Trim() != Quantum.FrameWorkCore.WebUI.C.R("Outbound_000410"))
                    {
                        foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData1)
                        {
                            errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000423"), sid) });
                        }
                    }
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Requires each imported row's order id and SKU_ID pair to exist among the stored
        /// shipping_order_detail rows.
        /// </summary>
        private void CheckOrderDetailSku(System.Collections.Generic.List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, System.Collections.Generic.List<string> orderids, System.Collections.Generic.List<object> errorList)
        {
            // The detail rows for all listed orders are fetched in one query, and each imported
            // row is then matched in memory.
            System.Collections.Generic.List<SCM.WMS7.Model.Models.shipping_order_detail> orderdetails = _crud.GetByQuery<SCM.WMS7.Model.Models.shipping_order_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID));
            foreach (SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO item in ImporData)
            {
                System.Collections.Generic.List<SCM.WMS7.Model.Models.shipping_order_detail> reslt = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(orderdetails, s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.SKU_ID == item.SKU_ID));
                // Any number of matching stored lines is accepted. Duplicate imported rows for the
                // same pair are each checked, and each is reported on its own when there is no
                // match.
                if (reslt == null || reslt.Count < 1)
                {
                    errorList.Add(new System.Collections.Generic.List<object> { item, System.String.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000424"), item.SHIPPING_ORDER_ID, item.SKU_ID) });
                }
            }

            this.CheckErrorMsg(errorList);
        }

        /// <summary>
        /// 出货平台，出库单导入 (the import of ShippingOrderDetailImportDTO lines). The checks above are its
        /// checks, but what each SHIPPING_OP (Outbound_000410 / Outbound_000411, keys only) does to an order is
        /// shown nowhere in the tree.
        /// </summary>
        public System.Collections.Generic.List<object> SaveImportShipping(System.Collections.Generic.List<object> ImporData)
        {
            throw new System.NotSupportedException("ShippingService.SaveImportShipping is not in this tree.");
        }
    }
}
