/*
 * Resolves a table data provider by module name through reflection and builds it with the stored
 * work context.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class TableDataFactory
    {
        private IWmsWorkContext unity;

        public TableDataFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ITableDataProvide Create(string module)
        {
            // Example: module "Wave" gives <namespace of ITableDataProvide>.WaveTableData; the
            // lookup ignores case and returns null instead of throwing.
            var dataProvide = typeof(ITableDataProvide).Namespace + "." + module + "TableData";
            Type type = Type.GetType(dataProvide, false, true);
            if (type == null)
            {
                throw new BusinessException($"类{dataProvide}不存在");
            }
            // The type needs a constructor taking the work context; a type that does not implement
            // ITableDataProvide yields null through as.
            return Activator.CreateInstance(type, unity) as ITableDataProvide;
        }
    }
}
