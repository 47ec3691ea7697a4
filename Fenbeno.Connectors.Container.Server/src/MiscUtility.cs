using System;
using System.Collections.Generic;
using LanguageExt;
using log4net;

namespace Fenbeno.Connectors.Container.Server
{
    public static class MiscUtility
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MiscUtility).FullName);

        /// <summary>
        /// Disposes what is there; a null does nothing and a failure is only logged, so cleanup paths go on.
        /// </summary>
        public static void SafeDispose(this IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }

            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                log.Debug($"SafeDispose of {disposable.GetType().Name} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// LanguageExt's TryGetValue is written for both IDictionary and IReadOnlyDictionary, and a Dictionary is
        /// both: this one settles which for the callers.
        /// </summary>
        public static Option<V> TryGetValue<K, V>(this Dictionary<K, V> dictionary, K key)
        {
            return ((IDictionary<K, V>) dictionary).TryGetValue(key);
        }
    }
}
