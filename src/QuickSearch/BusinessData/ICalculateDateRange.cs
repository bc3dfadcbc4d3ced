/*
 * Exposes a read-only Date and a settable IsForward flag.
 */
using System;

namespace SCM.WMS7.Service.QuickSearch.BusinessData
{
    public interface ICalculateDateRange
    {
        bool IsForward { get; set; }

        DateTime Date { get; }
    }
}
