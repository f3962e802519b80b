/*
 * A static grab-bag of extension helpers used across a WPF application: byte-array chunking and
 * hashing, dictionary add/update/remove variants, reflection-based property copying and default
 * values, dispatcher marshalling, task cancellation and timeout wrappers, ListBox scrolling, tween
 * completion hooks, bitmap and colour conversion, Rect arithmetic and RFC 3986 escaping. The
 * methods share no mutable state; the only static field is the read-only escape list used by the
 * URI method. Several helpers read framework internals through reflection, namely the
 * CancellationTokenSource disposal flag and UIElement's private flag field. Most helpers swallow
 * failures and report them through a bool or null result instead of throwing.
 */
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;
using Artefact.Animation;

namespace DravoVo.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Characters that the escaping method percent-encodes after Uri.EscapeDataString has run;
        /// only the first character of each string is fed to Uri.HexEscape.
        /// </summary>
        private static readonly string[] UriRfc3986CharsToEscape = new[] { "!", "*", "'", "(", ")" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<byte[]> Split(this byte[] value, int bufferLength)
        {
            // Chunk count is the length divided by the buffer size, rounded up. For 10 bytes and a
            // buffer of 4 that is 2, bumped to 3 by the remainder, giving chunks of 4, 4 and 2
            // bytes. Because this is an iterator, an empty array yields nothing, and a zero
            // bufferLength throws only when enumeration starts.
            int countOfArray = value.Length / bufferLength;

            if (value.Length % bufferLength > 0)
            {
                countOfArray++;
            }

            for (int i = 0; i < countOfArray; i++)
            {
                // Each chunk is a fresh array, so callers may keep or change it without affecting
                // the source or the other chunks.
                yield return value.Skip(i * bufferLength).Take(bufferLength).ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Type> GetTypesSafely(this Assembly assembly)
        {
            try
            {
                // When some types fail to load, the exception still carries the ones that did,
                // with null entries where loading failed.
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Drops the null slots so callers only ever see loadable types; the filter is
                // deferred and runs when the result is enumerated.
                return ex.Types.Where(x => x != null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> valueCreator)
        {
            TValue value;

            // valueCreator runs only on a miss, and its result is stored before being returned, so
            // a later call with the same key gets the same instance.
            if (!dictionary.TryGetValue(key, out value))
            {
                value = valueCreator();
                dictionary.Add(key, value);
            }

            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new() =>

            dictionary.GetOrAdd(key, () => new TValue());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, out TValue value)
        {
            // On a miss, value is set to the type's default and false is returned, matching the
            // ConcurrentDictionary.TryRemove contract.
            if (!dict.ContainsKey(key))
            {
                value = default(TValue);
                return false;
            }

            value = dict[key];
            dict.Remove(key);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddOrUpdate<TKey, T>(this ConcurrentDictionary<TKey, T> dic, TKey key, T value, Func<T, bool> updateCondition = null)
        {
            T old = default(T);

            // Optimistic loop: TryUpdate succeeds only if the stored value still equals the one
            // just read. If another thread changed it in between, the loop rereads and re-checks
            // updateCondition against the new value.
            while (dic.TryGetValue(key, out old))
            {
                if (updateCondition != null && !updateCondition(old))
                    return false;

                if (dic.TryUpdate(key, value, old))
                    return true;
            }

            // Reached when the key is absent, either initially or because it was removed during
            // the loop. The value is then written without consulting updateCondition.
            dic.AddOrUpdate(key, value, (k, oldValue) => value);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddOrUpdate<TKey, T>(this Dictionary<TKey, T> dic, TKey key, T value, Func<T, bool> updateCondition = null)
        {
            T old = default(T);

            // An existing entry blocks the write only when updateCondition rejects it. Otherwise
            // the entry is removed so the Add below cannot hit a duplicate key.
            if (dic.TryGetValue(key, out old))
            {
                if (updateCondition != null && !updateCondition(old))
                    return false;

                dic.Remove(key);
            }

            try
            {
                dic.Add(key, value);
            }
            catch
            {
                // Any exception from Add is reported as false rather than propagated.
                return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UiThreadRun(this FrameworkElement element, Action action)
        {
            // On the dispatcher's own thread the action runs inline. Calling Invoke from there is
            // unnecessary.
            if (element.Dispatcher.CheckAccess())
            {
                action();
            }
            else if (!element.Dispatcher.HasShutdownStarted)
            {
                // Blocks the calling thread until the UI thread has run the action. If the
                // dispatcher has begun shutting down, the action is silently skipped and the call
                // returns.
                element.Dispatcher.Invoke(action);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task UiThreadRunAsync(this FrameworkElement element, Action action)
        {
            if (element.Dispatcher.CheckAccess())
            {
                action();
            }
            else if (!element.Dispatcher.HasShutdownStarted)
            {
                // Same three cases as UiThreadRun, except that the caller awaits the UI thread
                // instead of blocking on it.
                await element.Dispatcher.InvokeAsync(action);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CopyPropertiesFrom<T>(this T toObject, object fromObject, Func<PropertyInfo, bool> condition = null)
        {
            if (toObject == null || fromObject == null)
                return false;

            bool changed = false;

            // Properties are matched by name between the source's runtime type and the target's
            // runtime type. The optional condition is evaluated against the target property.
            foreach (var fromProp in fromObject.GetType().GetProperties())
            {
                if (fromProp.CanRead)
                {
                    var toProp = toObject.GetType().GetProperty(fromProp.Name);

                    if (toProp != null && toProp.CanWrite)
                    {
                        if (condition != null && condition(toProp) == false)
                            continue;

                        // Nullable<T> types are unwrapped to T on both sides, so an int? source
                        // can feed an int target and the reverse. A source declared as object
                        // passes this check whatever the target type is, and any failure is left
                        // to SetValue.
                        var fromPropType = Nullable.GetUnderlyingType(fromProp.PropertyType) ?? fromProp.PropertyType;
                        var toPropType = Nullable.GetUnderlyingType(toProp.PropertyType) ?? toProp.PropertyType;

                        // Nullables get a special case and are unwrapped first.
                        if (!toPropType.IsAssignableFrom(fromPropType) && fromPropType != typeof(object))
                            continue;

                        // If the destination value differs from the copied one, set our flag.

                        try
                        {
                            object val = fromProp.GetValue(fromObject, null);

                            // The comparison runs before SetValue, so it sees the target's old
                            // value. Once one difference is found, later properties are copied
                            // without further comparison.
                            if (changed == false && toProp.CanRead == true)
                            {
                                if (object.Equals(toProp.GetValue(toObject, null), val) == false)
                                    changed = true;
                            }

                            // Exceptions from reading, comparing or setting are swallowed, and
                            // that property is skipped; changed may already be true for a value
                            // whose set then failed.
                            toProp.SetValue(toObject, val, null);
                        }
                        catch { }
                    }
                }
            }

            return changed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T t in source)
            {
                action(t);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryCancel(this CancellationTokenSource cts)
        {
            try
            {
                // Returns true without acting when cancellation was already requested or the
                // source is disposed. It returns false only when something throws, for example a
                // null source or a registered callback that throws during Cancel.
                if (cts.IsCancellationRequested == false)
                {
                    if (cts.IsDisposed() == false)
                    {
                        cts.Cancel();
                    }
                }
            }
            catch { return false; }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDisposed(this CancellationTokenSource cts)
        {
            // Null is treated as disposed, which makes TryCancel skip it.
            if (cts == null)
                return true;

            // Reads a non-public IsDisposed property by reflection. When no such property is
            // found, the source is reported as not disposed.
            var prop = cts.GetType().GetProperty("IsDisposed", BindingFlags.Instance | BindingFlags.NonPublic);

            if (prop != null)
                return (bool)prop.GetValue(cts);
            else
                return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task WithCancellation(this Task task, CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<bool>();

            // The registration completes tcs when the token fires, and the using disposes that
            // registration once the race is decided. If the token is already cancelled, the
            // callback runs at once.
            using (cancel.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                // Throws as soon as the token wins the race. The underlying task is not stopped
                // and keeps running unobserved.
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancel);
            }

            // Awaiting the already-finished task rethrows its own exception or cancellation, which
            // Task.WhenAny never does.
            await task;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ByteArrayCompare(this byte[] a1, byte[] a2)
        {
            // Compares element by element. Two nulls compare equal, while null against an array,
            // or arrays of different length, compare unequal.
            return StructuralComparisons.StructuralEqualityComparer.Equals(a1, a2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    // Cancelling the losing delay releases its timer instead of leaving it running
                    // for the rest of the timeout.
                    timeoutCancellationTokenSource.Cancel();
                    await task;  // Very important in order to propagate exceptions
                }
                else
                {
                    // On timeout the original task is not cancelled and may still complete or
                    // fault later.
                    throw new TimeoutException();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterForNotification(this FrameworkElement element, string propertyName, PropertyChangedCallback callback)
        {
            if (element == null)
            {
                return;
            }
            // The binding reads propertyName from the element itself. The callback then fires
            // whenever that value changes on the element.
            var bind = new Binding(propertyName) { Source = element };
            // Each call registers a new attached property. A unique suffix keeps each name distinct,
            // because DependencyProperty.RegisterAttached throws on a repeated name for this owner type.
            var prop = DependencyProperty.RegisterAttached(propertyName + "ListenerProperty" + Guid.NewGuid().ToString("N"),
                typeof(object), typeof(DependencyObject), new PropertyMetadata(callback));

            element.SetBinding(prop, bind);
        }

        /// <summary>
        /// This and the four scroll helpers below share one pattern. A null ListBox, or a null from
        /// FindRecursiveChild, makes the call a no-op; otherwise the request goes to the returned
        /// ScrollViewer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollToLeft(this ListBox element)
        {
            if (element == null)
            {
                return;
            }

            var svViewer = element.FindRecursiveChild<ScrollViewer>();

            if (svViewer == null)
            {
                return;
            }

            svViewer.ScrollToLeftEnd();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollToTop(this ListBox element)
        {
            if (element == null)
            {
                return;
            }

            var svViewer = element.FindRecursiveChild<ScrollViewer>();

            if (svViewer == null)
            {
                return;
            }

            svViewer.ScrollToTop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollToBottom(this ListBox element)
        {
            if (element == null)
            {
                return;
            }

            var svViewer = element.FindRecursiveChild<ScrollViewer>();

            if (svViewer == null)
            {
                return;
            }

            svViewer.ScrollToBottom();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollToVerticalOffset(this ListBox element, double value)
        {
            if (element == null)
            {
                return;
            }

            var svViewer = element.FindRecursiveChild<ScrollViewer>();

            if (svViewer == null)
            {
                return;
            }

            svViewer.ScrollToVerticalOffset(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollToHorizontalOffset(this ListBox element, double value)
        {
            if (element == null)
            {
                return;
            }

            var svViewer = element.FindRecursiveChild<ScrollViewer>();

            if (svViewer == null)
            {
                return;
            }

            svViewer.ScrollToHorizontalOffset(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EaseObject OnCompleteOrCancel(this EaseObject ease, Action action) =>

            ease.OnCompleteOrCancel(action, action);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EaseObject OnCompleteOrCancel(this EaseObject ease, Action onComplete, Action onStopped)
        {
            // Both handlers are declared before being assigned so each lambda can unsubscribe the
            // other.
            EaseObjectHandler easeComplete = null;
            EaseObjectHandler easeStop = null;

            easeComplete = (s, e) =>
            {
                // The first of Complete or Stopped to fire detaches both handlers. Only one
                // callback runs, and only once per registration.
                ease.Complete -= easeComplete;
                ease.Stopped -= easeStop;

                var action = onComplete;
                if (action != null)
                    action();
            };

            easeStop = (s, e) =>
            {
                ease.Complete -= easeComplete;
                ease.Stopped -= easeStop;

                var action = onStopped;
                if (action != null)
                    action();
            };

            ease.Complete += easeComplete;
            ease.Stopped += easeStop;

            return ease;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapSource ConvertToBitmapSource(this System.Drawing.Bitmap src)
        {
            IntPtr ip = IntPtr.Zero;
            BitmapSource destination = null;

            try
            {
                // GetHbitmap allocates a GDI bitmap handle that the BitmapSource does not own. The
                // finally block hands it to SystemUtils.DeleteObject whether or not conversion
                // succeeded.
                ip = src.GetHbitmap();

                destination = Imaging.CreateBitmapSourceFromHBitmap(
                    ip, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            catch { }
            finally
            {
                if (ip != IntPtr.Zero)
                {
                    SystemUtils.DeleteObject((int)ip);
                }
            }

            if (destination != null)
            {
                // Freezing makes the image immutable, which lets it be used from threads other
                // than the one that created it.
                destination.Freeze();
            }

            return destination;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Color Invert(this Color originalColor)
        {
            // Bitwise NOT of a byte is 255 minus the value, so R=200 becomes 55. Alpha is carried
            // over unchanged.
            return Color.FromArgb(
                 originalColor.A,
                 (byte)~originalColor.R,
                 (byte)~originalColor.G,
                 (byte)~originalColor.B);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ToArgb(this Color color)
        {
            // BitConverter uses machine byte order. On a little-endian machine A lands in the
            // lowest byte: A=0xFF, R=0x10, G=0x20, B=0x30 gives 0x302010FF.
            byte[] colorBytes = { color.A, color.R, color.G, color.B };

            return BitConverter.ToInt32(colorBytes, 0);
        }

        /// <summary>
        /// Named bit values that ReadFlags casts UIElement's private flag field into.
        /// FlagsIndicateUpdate tests three of them.
        /// </summary>
        [Flags]
        public enum CoreFlags : uint
        {
            None = 0,
            SnapsToDevicePixelsCache = 1,
            ClipToBoundsCache = 2,
            MeasureDirty = 4,
            ArrangeDirty = 8,
            MeasureInProgress = 16,
            ArrangeInProgress = 32,
            NeverMeasured = 64,
            NeverArranged = 128,
            MeasureDuringArrange = 256,
            IsCollapsed = 512,
            IsKeyboardFocusWithinCache = 1024,
            IsKeyboardFocusWithinChanged = 2048,
            IsMouseOverCache = 4096,
            IsMouseOverChanged = 8192,
            IsMouseCaptureWithinCache = 16384,
            IsMouseCaptureWithinChanged = 32768,
            IsStylusOverCache = 65536,
            IsStylusOverChanged = 131072,
            IsStylusCaptureWithinCache = 262144,
            IsStylusCaptureWithinChanged = 524288,
            IsVisibleCache = 4194304,
            AreTransformsClean = 8388608,
            RenderingInvalidated = 2097152,
            HasAutomationPeer = 1048576,
            IsOpacitySuppressed = 16777216,
            TouchesOverCache = 67108864,
            TouchesOverChanged = 134217728,
            TouchesCapturedWithinCache = 268435456,
            TouchesCapturedWithinChanged = 536870912,
            TouchEnterCache = 2147483648,
            TouchLeaveCache = 1073741824,
            ExistsEventHandlersStore = 33554432
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CoreFlags ReadFlags(UIElement element)
        {
            // Looks up the non-public _flags field on UIElement itself by reflection and casts its
            // boxed value to CoreFlags.
            var fi = typeof(UIElement).GetField("_flags", BindingFlags.NonPublic | BindingFlags.Instance);
            return (CoreFlags)fi.GetValue(element);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FlagsIndicateUpdate(UIElement element)
        {
            var f = ReadFlags(element);
            // True when any of ArrangeDirty, MeasureDirty or RenderingInvalidated is set on the
            // element.
            return (f & (CoreFlags.ArrangeDirty | CoreFlags.MeasureDirty | CoreFlags.RenderingInvalidated)) != 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect Expand(this Rect rect, double value)
        {
            // Grows the rect by value on every side. Rect(10,10,100,50) expanded by 5 becomes
            // Rect(5,5,110,60).
            return new Rect(rect.X - value, rect.Y - value, rect.Width + value * 2, rect.Height + value * 2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect Contract(this Rect rect, double value)
        {
            // Shrinks by value on every side. If twice the value exceeds the width or height, the
            // size would go negative and the Rect constructor throws.
            return new Rect(rect.X + value, rect.Y + value, rect.Width - value * 2, rect.Height - value * 2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task TryDelay(int milliseconds, CancellationToken token)
        {
            // The empty continuation completes normally whether the delay ends or is cancelled.
            // Awaiting it therefore never throws OperationCanceledException. An invalid
            // millisecond count still throws from Task.Delay before the continuation is attached.
            await Task.Delay(milliseconds, token).ContinueWith(tsk => { });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task TryDelay(TimeSpan time, CancellationToken token)
        {
            await Task.Delay(time, token).ContinueWith(tsk => { });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object GetDefaultValue(this Type t)
        {
            // Reference types default to null.
            if (t.IsValueType == false)
            {
                return null;
            }

            // Nullable<T> also defaults to null rather than a boxed default T.
            if (Nullable.GetUnderlyingType(t) != null)
            {
                return null;
            }

            // For other value types, the parameterless construction yields the boxed zero value,
            // for example 0 for int or false for bool.
            return Activator.CreateInstance(t);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string EscapeUriDataStringRfc3986(this string value)
        {
            // Start with RFC 2396 escaping by calling the .NET method to do the work.
            // This MAY sometimes exhibit RFC 3986 behavior (according to the documentation).
            // If it does, the subsequent "HexEscape" functions will leave it alone because the characters will alreadybe escaped 
            var escaped = new StringBuilder(Uri.EscapeDataString(value));

            // Upgrade the escaping to RFC 3986, if necessary.
            for (int i = 0; i < UriRfc3986CharsToEscape.Length; i++)
            {
                // Each remaining listed character becomes its uppercase %XX form, so "it's (ok)"
                // ends as "it%27s%20%28ok%29". Escapes produced earlier contain none of these
                // characters and are not altered.
                escaped.Replace(UriRfc3986CharsToEscape[i], Uri.HexEscape(UriRfc3986CharsToEscape[i][0]));
            }
            // Return the fully-RFC3986-escaped string.
            return escaped.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint ComputeHash(this byte[] data)
        {
            // Starts from a fixed seed. For each byte it XORs the byte into the hash and then
            // multiplies, with overflow wrapping under unchecked. An empty array skips straight to
            // the final mixing steps.
            int hash = unchecked((int)2166136261);

            for (int i = 0; i < data.Length; i++)
                hash = unchecked((int)((data[i] ^ hash) * 16777619));

            // Final shift-and-combine rounds spread the low-byte influence across all bits. The
            // right shifts are on a signed int, so they copy the sign bit in from the top.
            hash += hash << 13;
            hash ^= hash >> 7;
            hash += hash << 3;
            hash ^= hash >> 17;
            hash += hash << 5;

            // The cast only reinterprets the 32 bits as unsigned; no value is lost.
            return (uint)hash;
        }

        /// <summary>
        /// The program's logger, as the ServiceLocator holds it (null when none is registered).
        /// </summary>
        public static ILogger Log(this object source) => ServiceLocator.Default.Resolve<ILogger>();
    }
}
