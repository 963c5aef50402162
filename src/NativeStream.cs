/*
 * Lets Media Foundation read video from an IByteSource through a COM byte stream. Every vtable
 * slot is a static method that finds the NativeStream through the GCHandle in the block and works
 * on its shared position. Read, Seek and SetCurrentPosition move that position with Interlocked
 * operations, and BeginRead's pool-thread work moves it too. BeginRead reads on a pool thread,
 * stores the count in finished, sets the status and invokes the callback; EndRead then takes the
 * count out again. Dispose drops the creator's reference, after which reads give E_ABORT.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LethalTV
{
    /// <summary>
    /// An IMFByteStream over an IByteSource, built by hand: a native block whose first field is the vtable and whose
    /// second is a GCHandle back to this object. The block lives until Media Foundation's last Release, even past Dispose.
    /// </summary>
    internal sealed class NativeStream : IDisposable
    {
        /// <summary>
        /// Optional sink for read failures; when it is null, nothing is logged.
        /// </summary>
        public static Action<string> Log;

        /// <summary>
        /// HRESULTs: failures are negative, so callers test hr &gt;= 0 for success.
        /// </summary>
        const int S_OK = 0, E_NOTIMPL = unchecked((int)0x80004001), E_NOINTERFACE = unchecked((int)0x80004002),
            E_ABORT = unchecked((int)0x80004004), E_FAIL = unchecked((int)0x80004005), E_INVALIDARG = unchecked((int)0x80070057),
            E_TIMEOUT = unchecked((int)0x800705B4); // HRESULT_FROM_WIN32(ERROR_TIMEOUT)

        /// <summary>
        /// Each delegate mirrors a COM method, with the interface pointer as the first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryFn(IntPtr self, ref Guid iid, out IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint RefFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Fn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutU32Fn(IntPtr self, out uint value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutU64Fn(IntPtr self, out ulong value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int U64Fn(IntPtr self, ulong value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int IoFn(IntPtr self, IntPtr data, uint count, out uint done);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int BeginFn(IntPtr self, IntPtr data, uint count, IntPtr callback, IntPtr state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EndFn(IntPtr self, IntPtr result, out uint done);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SeekFn(IntPtr self, int origin, long offset, uint flags, out ulong position);

        // IUnknown, then IMFByteStream in Windows' order; kept alive for the process, shared by every stream.
        static readonly Delegate[] Methods =
        {
            new QueryFn(QueryInterface), new RefFn(AddRef), new RefFn(Release),
            new OutU32Fn(GetCapabilities), new OutU64Fn(GetLength), new U64Fn(NotImplemented), new OutU64Fn(GetCurrentPosition),
            new U64Fn(SetCurrentPosition), new OutU32Fn(IsEndOfStream), new IoFn(Read), new BeginFn(BeginRead), new EndFn(EndRead),
            new IoFn(NotImplemented), new BeginFn(NotImplemented), new EndFn(NotImplemented), new SeekFn(Seek), new Fn(Ok), new Fn(Ok),
        };
        /// <summary>
        /// Declared after Methods because static initializers run in textual order. There are 18
        /// slots: 3 from IUnknown, then 15 from IMFByteStream. SetLength, Write, BeginWrite and
        /// EndWrite give E_NOTIMPL, while Flush and Close just return S_OK.
        /// </summary>
        static readonly IntPtr Vtable = MakeVtable();

        readonly IByteSource source;
        readonly int timeoutMs;
        readonly Func<bool> abort;
        /// <summary>
        /// Keyed by the async result pointer: the pool thread adds the entry before invoking the
        /// callback, and EndRead removes it.
        /// </summary>
        readonly Dictionary<IntPtr, int> finished = new(); // async results whose reads are done, with their counts
        /// <summary>
        /// Starts at 1 for the creator's reference, which Dispose releases.
        /// </summary>
        int refs = 1;
        long position;
        /// <summary>
        /// volatile so pool-thread reads see a Dispose made on another thread.
        /// </summary>
        volatile bool disposed;

        public IntPtr Pointer { get; }

        public NativeStream(IByteSource source, int timeoutMs, Func<bool> abort)
        {
            this.source = source;
            this.timeoutMs = timeoutMs;
            this.abort = abort;
            // Two pointer-sized slots: the vtable, then a GCHandle that keeps this object alive
            // without any managed reference until Release frees it.
            Pointer = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(Pointer, Vtable);
            Marshal.WriteIntPtr(Pointer, IntPtr.Size, GCHandle.ToIntPtr(GCHandle.Alloc(this)));
        }

        public void Dispose()
        {
            // Guards the creator's reference so it is released only once.
            if (disposed) return;
            disposed = true;
            Release(Pointer);
        }

        static IntPtr MakeVtable()
        {
            IntPtr v = Marshal.AllocHGlobal(Methods.Length * IntPtr.Size);
            for (int i = 0; i < Methods.Length; i++) Marshal.WriteIntPtr(v, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(Methods[i]));
            return v;
        }

        /// <summary>
        /// Slot 1 of the block holds the GCHandle written by the constructor.
        /// </summary>
        static NativeStream Of(IntPtr self) => (NativeStream)GCHandle.FromIntPtr(Marshal.ReadIntPtr(self, IntPtr.Size)).Target;

        static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr obj)
        {
            obj = IntPtr.Zero;
            // Only IUnknown and IMFByteStream are answered; the same pointer is returned with a
            // reference added, and anything else gets E_NOINTERFACE with obj left null.
            if (iid != MF.IID_IUnknown && iid != MF.IID_IMFByteStream) return E_NOINTERFACE;
            AddRef(self);
            obj = self;
            return S_OK;
        }

        static uint AddRef(IntPtr self) => (uint)Interlocked.Increment(ref Of(self).refs);

        static uint Release(IntPtr self)
        {
            // At zero, the GCHandle is read from the block and freed before the block itself, so
            // no slot can be called afterwards.
            int n = Interlocked.Decrement(ref Of(self).refs);
            if (n == 0)
            {
                GCHandle.FromIntPtr(Marshal.ReadIntPtr(self, IntPtr.Size)).Free();
                Marshal.FreeHGlobal(self);
            }
            return (uint)Math.Max(0, n);
        }

        static int Ok(IntPtr self) => S_OK;
        static int NotImplemented(IntPtr self, ulong value) => E_NOTIMPL;
        static int NotImplemented(IntPtr self, IntPtr data, uint count, out uint done) { done = 0; return E_NOTIMPL; }
        static int NotImplemented(IntPtr self, IntPtr data, uint count, IntPtr callback, IntPtr state) => E_NOTIMPL;
        static int NotImplemented(IntPtr self, IntPtr result, out uint done) { done = 0; return E_NOTIMPL; }

        static int GetCapabilities(IntPtr self, out uint caps)
        {
            // Readable and seekable only, with no writable flag, matching the Write slots that
            // give E_NOTIMPL.
            caps = 0x1 | 0x4; // MFBYTESTREAM_IS_READABLE | MFBYTESTREAM_IS_SEEKABLE
            return S_OK;
        }

        static int GetLength(IntPtr self, out ulong length)
        {
            length = (ulong)Of(self).source.Length;
            return S_OK;
        }

        static int GetCurrentPosition(IntPtr self, out ulong pos)
        {
            pos = (ulong)Interlocked.Read(ref Of(self).position);
            return S_OK;
        }

        static int SetCurrentPosition(IntPtr self, ulong pos)
        {
            Interlocked.Exchange(ref Of(self).position, (long)pos);
            return S_OK;
        }

        static int IsEndOfStream(IntPtr self, out uint end)
        {
            var s = Of(self);
            // Reports the end once position reaches Length or passes it.
            end = Interlocked.Read(ref s.position) >= s.source.Length ? 1u : 0u;
            return S_OK;
        }

        static int Seek(IntPtr self, int origin, long offset, uint flags, out ulong pos)
        {
            var s = Of(self);
            // Origin 0 counts from the start and 1 from the current position; any other origin
            // counts from the start, and flags are ignored. From 1000, origin 1 with -200 gives
            // 800, but -2000 gives -1000, which returns E_INVALIDARG and leaves position
            // unchanged.
            long p = (origin == 1 ? Interlocked.Read(ref s.position) : 0) + offset; // msoBegin 0, msoCurrent 1
            pos = 0;
            if (p < 0) return E_INVALIDARG;
            Interlocked.Exchange(ref s.position, p);
            pos = (ulong)p;
            return S_OK;
        }

        static int Read(IntPtr self, IntPtr data, uint count, out uint done)
        {
            var s = Of(self);
            // Reads at the current position and advances by the bytes done only on success; a
            // failed read leaves the position where it was.
            long at = Interlocked.Read(ref s.position);
            int hr = s.ReadAt(at, data, count, out done);
            if (hr >= 0) Interlocked.Exchange(ref s.position, at + done);
            return hr;
        }

        // Reads at `at`; IByteSource.Read does the waiting, up to the timeout or until abort() says stop.
        int ReadAt(long at, IntPtr data, uint count, out uint done)
        {
            done = 0;
            // After Dispose, the source is not touched at all.
            if (disposed) return E_ABORT;
            int n;
            // A count over int.MaxValue is clamped, because a uint can reach about 4.29 billion.
            try { n = source.Read(at, data, (int)Math.Min(count, int.MaxValue), timeoutMs, abort); }
            catch (Exception e)
            {
                Log?.Invoke("Video read at " + at + " failed: " + e.Message);
                return E_FAIL;
            }
            if (n < 0)
            {
                // A -1 counts as an abort only after Dispose or when abort says stop; a source
                // that is gone or timed out is otherwise reported as E_TIMEOUT.
                if (disposed || (abort != null && abort())) return E_ABORT;
                Log?.Invoke("Video read at " + at + " gave nothing within " + timeoutMs + " ms");
                return E_TIMEOUT;
            }
            // At the end of data the source returns 0, which comes back as S_OK with done 0.
            done = (uint)n;
            return S_OK;
        }

        // Windows' own sources read this way: the read runs on a pool thread, then the callback is invoked.
        static int BeginRead(IntPtr self, IntPtr data, uint count, IntPtr callback, IntPtr state)
        {
            var s = Of(self);
            // The result carries the caller's callback and state; if creating it fails, no
            // reference is taken and no work is queued.
            int hr = MF.MFCreateAsyncResult(IntPtr.Zero, callback, state, out IntPtr result);
            if (hr < 0) return hr;
            // The position is captured when BeginRead is called, and the pool read advances it
            // from there.
            long at = Interlocked.Read(ref s.position);
            // Keeps the block and GCHandle alive even if Media Foundation and Dispose release
            // first; the finally below gives it back.
            AddRef(self); // held until the read is done
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    int status = s.ReadAt(at, data, count, out uint done);
                    if (status >= 0) Interlocked.Exchange(ref s.position, at + done);
                    // Stored before the callback runs, so an EndRead called from inside the
                    // callback finds the count.
                    lock (s.finished) s.finished[result] = (int)done;
                    // EndRead returns this status through GetStatus.
                    MF.SetStatus(result, status);
                    MF.MFInvokeCallback(result);
                }
                catch (Exception e) { Log?.Invoke("Video read callback failed: " + e.Message); }
                finally
                {
                    // Releases the reference that MFCreateAsyncResult gave.
                    MF.Release(ref result);
                    Release(self);
                }
            });
            return S_OK;
        }

        static int EndRead(IntPtr self, IntPtr result, out uint done)
        {
            var s = Of(self);
            done = 0;
            int n;
            lock (s.finished)
            {
                // A result that BeginRead didn't create, or one already ended, gives E_INVALIDARG;
                // each result can be ended once.
                if (!s.finished.TryGetValue(result, out n)) return E_INVALIDARG;
                s.finished.Remove(result);
            }
            int hr = MF.GetStatus(result);
            // The count is handed back only on success.
            if (hr >= 0) done = (uint)n;
            return hr;
        }
    }
}
