/*
 * Posts requests to the data balance web API, whose base URL comes from the
 * "SCM.DataBalance.WebApi" config entry. Each call sends ssId as the token header along with the
 * current transaction id. Responses are unwrapped to their v payload, and a failed call throws
 * with the method name and transaction id.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Proxy;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.WebApiProxy.ThirdParty
{
  public class DataBalanceClient
  {
    public class CommonApiResponse
    {
      public bool flag { get; set; }
    }

    public class CommonApiResponse<T> : CommonApiResponse
    {
      public T v { get; set; }
    }

    private readonly string baseUrl;
    private readonly string ssId;
    private readonly string ttId;

    public DataBalanceClient(string ssId, string ttId)
    {
      baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.DataBalance.WebApi");
      this.ssId = ssId;
      this.ttId = ttId;
    }

    public object CopyData(object responeBoby)
    {
      return Post<object, object>("CopyData/Execute", responeBoby);
    }

    public bool CanCopy(object responeBoby)
    {
      return Post<bool, object>("CopyData/CanCopy", responeBoby);
    }

    protected Response Post<Response, Request>(string methodName, Request request) where Request : class
    {
      string transactionId = LogEx.GetTransactionId();
      CommonApiResponse<Response> commonApiResponse = ApiClient.Post2<CommonApiResponse<Response>, Request>(baseUrl, methodName, request, new Dictionary<string, string>
      {
        {
          "token",
          ssId
        },
        {
          "TransactionId",
          transactionId
        }
      }, false, false);
      // A null body or a false flag both count as failure. The transaction id in the message ties
      // the error to the request's logs.
      if (commonApiResponse == null || !commonApiResponse.flag)
      {
        throw new Exception("异常：调用结存服务" + methodName + "失败;" + transactionId);
      }
      return commonApiResponse.v;
    }
  }
}
