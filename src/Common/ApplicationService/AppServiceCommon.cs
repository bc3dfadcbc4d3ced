/*
 * Commits an app service's unit of work and its wrap inside a ReadCommitted database transaction,
 * rolling back, resetting the wrap and logging when anything fails before rethrowing. One overload
 * also accepts a bare work context, and another runs a caller action inside the transaction. It
 * also starts background work that publishes event messages or saves UDF data, each on a work
 * context cloned for the background thread.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Storage;


using SCM.WMS7.Service.Common.Udf;

using SCM.WMS7.DTO;

using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

using SCM.WMS7.DTO.DefaultHandler;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ApplicationService;

using SCM.WMS7.Service.Common.EventProcess;


using Microsoft.EntityFrameworkCore.Storage;

public static class AppServiceCommon
{
    /// <summary>
    /// When the DbContext already has a transaction, only the wrap is committed and the enclosing
    /// transaction is left to whoever opened it. completedFunc runs only in the branch that owns
    /// its transaction, after trans.Commit.
    /// </summary>
    public static void Commit(this IAppService service, Action? completedFunc = null)
    {
        var currenentTrans = service.UnitOfWork.DataContext.Database.CurrentTransaction;
        if (currenentTrans != null)
        {
            service.UnitOfWorkWrap.ResetCommit();
            service.UnitOfWorkWrap.Commit();
        }
        else
        {
            using var trans = service.UnitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                service.UnitOfWorkWrap.ResetCommit();
                // The wrap commits before trans.Commit, so a failing wrap commit goes straight to
                // the catch and the transaction is never committed.
                service.UnitOfWorkWrap.Commit();
                trans.Commit();
                Completed(completedFunc);
            }
            catch (Exception ex)
            {
                service.UnitOfWorkWrap.Reset();
                // Rollback has its own try so that a failure here is only logged and the original
                // exception is still the one rethrown.
                try
                {
                    trans.Rollback();
                }
                catch (Exception inner)
                {
                    LogEx.LogError(inner);
                }

                try
                {
                    LogEx.LogInfo(service.GetType().Name + "提交失败:" + JsonConvert.JsonSerializer(ex));
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }
    }

    /// <summary>
    /// Commit for code that holds only a work context: its unit of work and wrap are committed as
    /// an app service's are.
    /// </summary>
    public static void Commit(Quantum.Framework.IWmsWorkContext unity, Action? completedFunc = null)
        => new WorkContextAppService(unity).Commit(completedFunc);

    /// <summary>
    /// Adapter that resolves the unit of work and wrap from a work context, so callers without an
    /// app service share the same commit path.
    /// </summary>
    private sealed class WorkContextAppService : IAppService
    {
        public WorkContextAppService(Quantum.Framework.IWmsWorkContext unity)
        {
            UnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            UnitOfWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
        }

        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork { get; }

        public SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get; }
    }

    public static void Commit(Action action, IAppService service)
    {
        // This always begins a new transaction; EF Core throws if the DbContext already has one,
        // so callers must not have opened their own.
        using var trans = service.UnitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            // The action runs inside the transaction, so an exception from it also resets the wrap
            // and rolls back.
            action?.Invoke();
            service.UnitOfWorkWrap.ResetCommit();
            service.UnitOfWorkWrap.Commit();
            trans.Commit();
        }
        catch (Exception ex)
        {
            service.UnitOfWorkWrap.Reset();
            try
            {
                trans.Rollback();
            }
            catch (Exception inner)
            {
                LogEx.LogError(inner);
            }

            try
            {
                LogEx.LogInfo(service.GetType().Name + "提交失败:" + JsonConvert.JsonSerializer(ex));
            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
            }

            throw;
        }
    }

    /// <summary>
    /// 确保service对应的UnitOfWork没有手动开启事务
    /// </summary>
    /// <param name="service"></param>
    /// <param name="concurrencyExceptionMsg"></param>
    public static void Commit(this IAppService service, string concurrencyExceptionMsg)
    {
        using var trans = service.UnitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            service.UnitOfWorkWrap.ResetCommit();
            service.UnitOfWorkWrap.Commit();
            trans.Commit();
        }
        catch (Exception ex)
        {
            service.UnitOfWorkWrap.Reset();
            try
            {
                trans.Rollback();
            }
            catch (Exception inner)
            {
                LogEx.LogError(inner);
            }

            try
            {
                LogEx.LogInfo(service.GetType().Name + "提交失败:" + JsonConvert.JsonSerializer(ex));
            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
            }

            // Only a concurrency failure with a non-empty message is replaced. For example,
            // message "X" becomes a BusinessException with text "DB并发X". Every other failure, or
            // an empty message, rethrows the original exception.
            if (ex is EFConcurrencyException && !string.IsNullOrEmpty(concurrencyExceptionMsg))
            {
                LogEx.LogInfo(service.GetType().Name + "重置并发失败消息");
                throw new BusinessException("DB并发" + concurrencyExceptionMsg);
            }
            throw;
        }
    }


    /// <summary>
    /// 提交后事件
    /// </summary>
    static void Completed(Action? completedFunc)
    {
        if (completedFunc != null)
        {
            try
            {
                // The data is already committed at this point, so a failing callback is logged as
                // a warning and swallowed rather than reported to the caller.
                completedFunc();
            }
            catch (Exception e)
            {
                LogEx.LogWarning("事务提交后事件执行失败:" + JsonConvert.JsonSerializer(e));
            }
        }
    }

    /// <summary>
    /// 统一发送消息
    /// </summary>
    public static void SendMessage(IWmsWorkContext unity)
    {
        TaskContextWithWh context = new TaskContextWithWh(unity);
        context.RunAsync(o => 
        {
            // The background delegate uses a clone made for the back thread, for the warehouse
            // held by the task context, instead of the request's context.
            IWmsWorkContext unity = context.Unity.CloneForBackThread(context.__WHSEID);
            EventMessagePublisher service = new EventMessagePublisher(unity);
            service.SendMsg();
        });
    }



    public static void SaveUdfData<TSource, TDestination>(IAppService service,IWmsWorkContext unity, TSource data, TDestination dto) where TSource : class
    {
        TaskContextWithWh context=new TaskContextWithWh(unity);
        context.RunAsync(o => 
        {
            IWmsWorkContext newUnity = context.Unity.CloneForBackThread(context.__WHSEID);
            ISourceWorkContext sourceContext = new BackgroudThreadContext(newUnity);
            // The write uses the service's own unit of work and wrap, not the cloned context's.
            // The wrap is pointed at that unit of work before UDFProcess writes through it and the
            // wrap commits, with no transaction opened by this helper.
            UnitOfWork<scmwmsContext>? unitOfWork = service.UnitOfWork;
            scmwmsContext dataContext = unitOfWork.DataContext;
            service.UnitOfWorkWrap.UnitOfWork = unitOfWork;
            UDFProcess.SetUDF(data, dto, sourceContext, unitOfWork, service.UnitOfWorkWrap);
            service.UnitOfWorkWrap.Commit();
        });
    }
}
