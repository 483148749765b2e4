using System.Collections.Concurrent;

// What the code calls from modern .NET that .NET Framework 4.8 lacks and Polyfill does not cover.
namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}

namespace NorlaRo
{
    public static class Compat
    {
        extension(Application)
        {
            /// <summary>.NET Framework takes its DPI mode from the manifest: nothing to set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        /// <summary>Removes the entry only while it still holds that value.</summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item)
            where TKey : notnull
            => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }
}
