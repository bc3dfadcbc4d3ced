/*
 * Creates and edits the detail lines of a grid port rule. Customer and shipping-order constraint
 * values from the DTO become constraint records, and their generated IDs are written back onto the
 * DTO before the rule service saves the line. CreateDetail locks on the rule ID, initialises the
 * rule, checks that it exists and takes the next line number. EditDetail reuses the DTO's LINE_ID
 * and first deletes any constraints the line already references. Both methods call ProhibitCommit
 * before the services run and Commit once at the end, and both log and rethrow any exception.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting;
using System;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.FrameWorkCore.Log;
using wmsEnum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class GridPortRuleAppService : AppServiceBase
    {
        public GridPortRuleAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void CreateDetail(GridPortRuleDetailEditDTO data)
        {
            try
            {
                var gridPortRuleService = Unity.Resolve<GridPortRuleService>();
                // The lock is keyed on the lock name plus the rule ID. The warehouse ID is set on
                // the handle before Lock is called.
                using (var lockHandle = GetQuantumLockManager<wmsEnum.GridPortRuleOperationDesc>("GridPortRuleAddDetail", data.GRID_PORT_RULE_ID, null))
                {
                    lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                    lockHandle.Lock();

                    var constraintService = Unity.Resolve<ConstraintService>();
                    UnitOfWorkWrap.ProhibitCommit();

                    // Init receives the rule ID before CheckExist and NextLineId are used. The
                    // line number read here is passed to both CreateContraint calls, so both
                    // constraint IDs are generated from the same rule ID and line number.
                    gridPortRuleService.Init(data.GRID_PORT_RULE_ID);
                    gridPortRuleService.CheckExist(data.GRID_PORT_RULE_ID);
                    var lindId = Convert.ToInt32(gridPortRuleService.NextLineId);

                    // A null, empty or literal "[]" value creates no customer constraint, and
                    // CUSTOMER_CONSTRAINT_ID keeps whatever the DTO already carried. Any other
                    // value creates a constraint with prefix GPR-CUS and table name CUSTOMER.
                    if (!string.IsNullOrEmpty(data.CustomerContraintValue) && !"[]".Equals(data.CustomerContraintValue))
                    {
                        var CUSTOMER_CONSTRAINT_ID = CreateContraint("GPR-CUS", data.GRID_PORT_RULE_ID, data.CustomerContraintValue, "CUSTOMER", lindId, null);
                        data.CUSTOMER_CONSTRAINT_ID = CUSTOMER_CONSTRAINT_ID;
                    }
                    if (!string.IsNullOrEmpty(data.OrderContraintValue) && !"[]".Equals(data.OrderContraintValue))
                    {
                        // The order constraint passes an empty table name together with the four
                        // shipping entity types. The customer constraint does the opposite: it
                        // passes CUSTOMER and no types.
                        var SHIPPING_ORDER_CONSTRAINT_ID = CreateContraint("GPR-ORD", data.GRID_PORT_RULE_ID, data.OrderContraintValue, "", lindId,
                            new Type[] {
                                  typeof(shipping_order)
                                ,typeof(shipping_trade_partner)
                                ,typeof(shipping_transport)
                                ,typeof(shipping_udf)
                            });
                        data.SHIPPING_ORDER_CONSTRAINT_ID = SHIPPING_ORDER_CONSTRAINT_ID;
                    }
                    // The line is saved only after the constraint IDs have been set on data, so
                    // the saved line carries the new IDs.
                    gridPortRuleService.CreateDetail(data);
                    Commit();
                }
            }
            catch (Exception e)
            {
                e.LogFullException("格口规则创建失败:");
                throw;
            }
        }

        public void EditDetail(GridPortRuleDetailEditDTO data)
        {
            try
            {
                var constraintService = Unity.Resolve<ConstraintService>();
                UnitOfWorkWrap.ProhibitCommit();

                var gridPortRuleService = Unity.Resolve<GridPortRuleService>();

                // The line number comes from the DTO rather than NextLineId because an existing
                // line is being edited.
                var lindId = Convert.ToInt32(data.LINE_ID);
                // Old constraints are deleted (header and details) and their IDs cleared before
                // new ones are built. As a result, a value that is now empty or "[]" leaves the
                // line with no constraint of that kind.
                if (!string.IsNullOrEmpty(data.CUSTOMER_CONSTRAINT_ID))
                {
                    constraintService.Delete(data.CUSTOMER_CONSTRAINT_ID);
                    constraintService.DeleteDetails(data.CUSTOMER_CONSTRAINT_ID);
                    data.CUSTOMER_CONSTRAINT_ID = null;
                }
                if (!string.IsNullOrEmpty(data.SHIPPING_ORDER_CONSTRAINT_ID))
                {
                    constraintService.Delete(data.SHIPPING_ORDER_CONSTRAINT_ID);
                    constraintService.DeleteDetails(data.SHIPPING_ORDER_CONSTRAINT_ID);
                    data.SHIPPING_ORDER_CONSTRAINT_ID = null;
                }

                if (!string.IsNullOrEmpty(data.CustomerContraintValue) && !"[]".Equals(data.CustomerContraintValue))
                {
                    var CUSTOMER_CONSTRAINT_ID = CreateContraint("GPR-CUS", data.GRID_PORT_RULE_ID, data.CustomerContraintValue, "CUSTOMER", lindId, null);
                    data.CUSTOMER_CONSTRAINT_ID = CUSTOMER_CONSTRAINT_ID;
                }
                if (!string.IsNullOrEmpty(data.OrderContraintValue) && !"[]".Equals(data.OrderContraintValue))
                {
                    var SHIPPING_ORDER_CONSTRAINT_ID = CreateContraint("GPR-ORD", data.GRID_PORT_RULE_ID, data.OrderContraintValue, "", lindId,
                            new Type[] {
                                  typeof(shipping_order)
                                ,typeof(shipping_trade_partner)
                                ,typeof(shipping_transport)
                                ,typeof(shipping_udf)
                            });
                    data.SHIPPING_ORDER_CONSTRAINT_ID = SHIPPING_ORDER_CONSTRAINT_ID;
                }
                gridPortRuleService.EditDetail(data);
                Commit();
            }
            catch (Exception e)
            {
                e.LogFullException("格口规则创建失败:");
                throw;
            }
        }

        /// <summary>
        /// Generates an ID from the prefix, rule ID and line number, then creates the constraint
        /// under that ID from the value, table name and optional entity types. The ID is returned
        /// so the caller can store it on the DTO.
        /// </summary>
        public string CreateContraint(string prefix, string id, string value, string tableName, decimal lineId, Type[] types)
        {
            var constraintService = Unity.Resolve<ConstraintService>();
            var constraintId = constraintService.GenerateConstraintId(prefix, id, lineId);
            constraintService.CreateContraint(constraintId, value, tableName, types);
            return constraintId;
        }

    }
}
