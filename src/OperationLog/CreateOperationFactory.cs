/*
 * Maps the module name of an operation log to the processor that stores it. Create tests the name
 * against four groups in turn (inventory, billing, shipping, device interaction) and resolves the
 * matching processor from the work context. A name listed in two groups would go to the earlier
 * one. The groups hold OperationModule member names, which is the same text that
 * OperationModule.ToString() gives for the OPERATION_TYPE written by DefaultOperationProcessor. A
 * name that is in no group stops the log with a business error.
 */
using Quantum.Framework;
using System.Collections.Generic;

namespace SCM.WMS7.Service.OperationLog
{
    public class CreateOperationFactory
    {
        private IWmsWorkContext unity;
        public CreateOperationFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 库存管理是自己写流程关系，需要在这里重写
        /// </summary>
        public List<string> InventoryModule
        {
            // Each read builds a new list, so a caller may change the returned list without
            // affecting later lookups. Each Create call rebuilds up to four of these lists.
            get
            {
                return new List<string> { 
                        nameof(OperationModule.TRANSFER),
                        nameof(OperationModule.MOVE),
                        nameof(OperationModule.COUNT),
                        nameof(OperationModule.OTRANSFER),
                        nameof(OperationModule.DISASSEMBLY),
                        nameof(OperationModule.VAS),
                        nameof(OperationModule.ASSEMBLY),
                        nameof(OperationModule.ABNORMAL),
                        nameof(OperationModule.ADJUSTMENT),
                        nameof(OperationModule.ARRANGE),
                        nameof(OperationModule.ProduceScrap),
                        nameof(OperationModule.SKU)
                };
            }
        }

        public List<string> BillingModule
        {
            get
            {
                return new List<string> { 
                        nameof(OperationModule.CONTRACT),
                        nameof(OperationModule.RATE),
                        nameof(OperationModule.RECEIVABLE),
                        nameof(OperationModule.PAYABLE),
            
                };
            }
        }

        public List<string> ShippingModule
        {
            get
            {
                return new List<string>
                {
                    nameof(OperationModule.SHIPPING_ORDER)
                };
            }
        }

        public List<string> DeviceInteractive
        {
            get
            {
                // ToString on an enum member yields its name, which is the same text nameof gives
                // in the other groups.
                return new List<string>
                {
                    OperationModule.DEVICE_INTERACTIVE_TASK.ToString()
                };
            }
        }

        /// <summary>
        /// The processor that stores the operation log of a module (CreateOperationInfo.OPERATION_TYPE)
        /// in its area's table.
        /// </summary>
        public CreateOperation.ICreateOperation Create(string module)
        {
            // The match is exact and case-sensitive because List.Contains uses ordinary string
            // equality, so "transfer" finds no processor.
            if (InventoryModule.Contains(module))
            {
                return unity.Resolve<CreateOperation.InventoryOperationProcessor>();
            }
            if (BillingModule.Contains(module))
            {
                return unity.Resolve<CreateOperation.BillingOperationProcessor>();
            }
            // A load order's log goes with the shipping orders' (shipping_operation), as LoadOrderService writes it there.
            if (ShippingModule.Contains(module) || module == nameof(OperationModule.LOAD_ORDER))
            {
                return unity.Resolve<CreateOperation.ShippingOperationProcessor>();
            }
            if (DeviceInteractive.Contains(module))
            {
                return unity.Resolve<CreateOperation.DeviceInteractiveOperationProcessor>();
            }
            // Reached for a null, empty or unknown module. Nothing is stored, and the localized
            // message names the module.
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("操作日志模块[{0}]没有对应的记录方式"), module));
        }
    }
}
