// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::Microsoft.EntityFrameworkCore;

    /// <summary>
    /// Gives the DbContext of the current warehouse database. The repositories and the unit of
    /// work of one scope take their context from the same factory, so what the repositories add,
    /// change or remove is saved by UnitOfWork.Commit.
    /// </summary>
    public interface IDbContextFactory : IDisposable
    {
        DbContext GetDBContext();
    }
}
