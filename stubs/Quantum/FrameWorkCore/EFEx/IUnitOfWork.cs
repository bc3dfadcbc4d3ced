// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: a unit of work of any
// context type, so that a repository can be made over it (new CrudRepositoryBase(new UnitOfWork<X>())).
namespace Quantum.FrameWorkCore.EFEx
{
    using global::Microsoft.EntityFrameworkCore;

    public interface IUnitOfWork
    {
        /// <summary>The database context of the unit of work.</summary>
        DbContext DbContext { get; }
    }
}
