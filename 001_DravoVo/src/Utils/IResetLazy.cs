/*
 * Contract for a lazy value that can be loaded or reset and reports its declaring type.
 */
namespace DravoVo.Utils
{
    using System;

    public interface IResetLazy
    {
        void Reset();

        void Load();

        Type DeclaringType { get; }
    }
}
