using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.DTO.DefaultHandler
{
    public static class UDFProcess
    {
        /// <summary>
        /// Saves the UDF values the dto carries (its ListUdfRecords) for the saved entity
        /// <paramref name="data"/>, through the unit of work's database context (the wrap's when
        /// none is given) in the source's work context; the caller commits the wrap.
        /// </summary>
        public static void SetUDF<TSource, TDestination>(TSource data, TDestination dto, ISourceWorkContext sourceContext,
            UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) where TSource : class
        {
            var uow = unitOfWork ?? unitOfWorkWrap?.UnitOfWork;
            var udfMethod = sourceContext.Unity.Resolve<UdfMethod>();
            udfMethod.SaveUdfData(data, dto, uow.DataContext);
        }
    }
}
