/*
 * Reads and writes typed settings, with encryption as an option, and can reset them.
 */
namespace SOLRITRA.Core
{
    using System;

    public interface ISettingsService : IDisposable
    {
        T TryGetValue<T>(string key, T defaultValue = default(T));

        bool TrySetValue<T>(string key, T value, bool encrypt = false);

        void Reset();
    }
}
