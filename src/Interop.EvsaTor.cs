/*
 * Declares the COM interop surface of a fingerprint device component: its method interface, its
 * creatable class, its event interface, handler delegates and value enums, plus the plumbing that
 * turns COM connection-point callbacks into .NET events. Subscribing to an event on
 * FingerPrintClass goes through _IFingerPrintEvents_Event, whose ComEventInterface attribute makes
 * the runtime route add and remove to _IFingerPrintEvents_EventProvider. The provider finds the
 * connection point on the first subscription and advises one sink helper per handler. The COM
 * object then calls CaptureFingerStart or CaptureFingerOver on each sink, which forwards to its
 * delegate. Removing the last handler, or disposing the provider, unadvises the sinks and releases
 * the connection point.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace EvsaTor
{
    /// <summary>
    /// COM-callable sink handed to IConnectionPoint.Advise; the COM object invokes both of its
    /// methods, but each instance forwards only to the delegate it was given.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _IFingerPrintEvents_SinkHelper : _IFingerPrintEvents
    {
        /// <summary>
        /// At most one of these two delegates is set per helper, depending on which event was
        /// subscribed; the other stays null so the matching callback does nothing.
        /// </summary>
        public _IFingerPrintEvents_CaptureFingerOverEventHandler m_CaptureFingerOverDelegate;
        public _IFingerPrintEvents_CaptureFingerStartEventHandler m_CaptureFingerStartDelegate;

        /// <summary>
        /// Cookie returned by Advise; the provider passes it back to Unadvise to detach exactly
        /// this sink.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// The null check matters because a helper created for CaptureFingerStart still receives
        /// this callback, and must ignore it.
        /// </summary>
        public void CaptureFingerOver(int nError)
        {
            if (m_CaptureFingerOverDelegate != null)
            {
                m_CaptureFingerOverDelegate(nError);
            }
        }

        public void CaptureFingerStart(int nError)
        {
            if (m_CaptureFingerStartDelegate != null)
            {
                m_CaptureFingerStartDelegate(nError);
            }
        }

        /// <summary>
        /// Only the provider creates helpers, so the cookie is filled in by Advise right after
        /// construction.
        /// </summary>
        internal _IFingerPrintEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_CaptureFingerOverDelegate = null;
            m_CaptureFingerStartDelegate = null;
        }
    }

    /// <summary>
    /// Keeps one connection point for the wrapped COM object and a list of sink helpers, one per
    /// subscribed handler of either event; all access is serialized by locking on the instance.
    /// </summary>
    internal sealed class _IFingerPrintEvents_EventProvider : _IFingerPrintEvents_Event, IDisposable
    {
        private ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private ComTypes.IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Looks up the connection point for the event interface by its GUID; called lazily inside
        /// the lock whenever the connection point is null, including after a previous teardown.
        /// </summary>
        private void Init()
        {
            Guid eventsGuid = typeof(_IFingerPrintEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref eventsGuid, out m_ConnectionPoint);
            m_aEventSinkHelpers = new ArrayList();
        }

        public event _IFingerPrintEvents_CaptureFingerOverEventHandler CaptureFingerOver
        {
            add
            {
                // Locks on this instance so add, remove and Cleanup never interleave on the shared
                // fields.
                Monitor.Enter(this);
                try
                {
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    // Advise runs before the delegate is assigned, so a callback arriving in
                    // between finds a null delegate and is dropped; if Advise throws, the helper
                    // is never added to the list.
                    _IFingerPrintEvents_SinkHelper sinkHelper = new _IFingerPrintEvents_SinkHelper();
                    m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    sinkHelper.m_CaptureFingerOverDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    // The list is null before the first add and after teardown, in which case
                    // removing is a no-op.
                    if (m_aEventSinkHelpers != null)
                    {
                        // Count is read once; this is sound because the loop breaks right after
                        // RemoveAt, so the shifted indexes are never visited.
                        int count = m_aEventSinkHelpers.Count;
                        for (int i = 0; i < count; i++)
                        {
                            _IFingerPrintEvents_SinkHelper sinkHelper = (_IFingerPrintEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Only the first helper whose delegate equals the value is removed, so
                            // a handler added twice needs two removes.
                            if (sinkHelper.m_CaptureFingerOverDelegate != null && sinkHelper.m_CaptureFingerOverDelegate.Equals(value))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                // Count covers helpers of both events: with one CaptureFingerOver
                                // and one CaptureFingerStart handler, count is 2, so removing
                                // either keeps the connection point alive; only removing the final
                                // helper releases it.
                                if (count > 1) { break; }
                                Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                // Nulling both fields makes the next add call Init again and makes
                                // later removes no-ops.
                                m_aEventSinkHelpers = null;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Same scheme as CaptureFingerOver, using the start delegate slot of the helper.
        /// </summary>
        public event _IFingerPrintEvents_CaptureFingerStartEventHandler CaptureFingerStart
        {
            add
            {
                Monitor.Enter(this);
                try
                {
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    _IFingerPrintEvents_SinkHelper sinkHelper = new _IFingerPrintEvents_SinkHelper();
                    m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
                    sinkHelper.m_CaptureFingerStartDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    if (m_aEventSinkHelpers != null)
                    {
                        int count = m_aEventSinkHelpers.Count;
                        for (int i = 0; i < count; i++)
                        {
                            _IFingerPrintEvents_SinkHelper sinkHelper = (_IFingerPrintEvents_SinkHelper)m_aEventSinkHelpers[i];
                            if (sinkHelper.m_CaptureFingerStartDelegate != null && sinkHelper.m_CaptureFingerStartDelegate.Equals(value))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                if (count > 1) { break; }
                                Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                m_aEventSinkHelpers = null;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// The argument must be the COM object; the cast throws InvalidCastException if it does not
        /// implement IConnectionPointContainer.
        /// </summary>
        public _IFingerPrintEvents_EventProvider(object container)
        {
            m_ConnectionPointContainer = (ComTypes.IConnectionPointContainer)container;
        }

        public void Dispose()
        {
            Cleanup();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unadvises every sink with its cookie, then releases the connection point and clears the
        /// fields; exceptions are swallowed, so an Unadvise that throws skips the remaining steps
        /// and leaves the fields set.
        /// </summary>
        private void Cleanup()
        {
            Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint != null)
                {
                    int count = m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IFingerPrintEvents_SinkHelper sinkHelper = (_IFingerPrintEvents_SinkHelper)m_aEventSinkHelpers[i];
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Numeric result codes; every member has the same value as the like-named member of _ERRORNO,
    /// so a code converts between the two by casting.
    /// </summary>
    [Guid("45309B2E-1E6D-4110-961F-8663D1227DE6")]
    public enum enumErrorNo
    {
        Err_CaptureStarted = 20,
        Err_DataFormat = 22,
        Err_DevClose = 4,
        Err_DeviceDirty = 0x12,
        Err_GetFunction = 2,
        Err_GetImage = 0x11,
        Err_Init = 3,
        Err_LoadLibrary = 1,
        Err_MemoryPoor = 0x13,
        Err_Opened = 0x15,
        Err_TimeOut = 0x10,
        Err_Unknow = 0x17,
        Succeed = 0
    }

    /// <summary>
    /// Handler types for .NET code only; the int argument is passed through from the COM callback
    /// unchanged.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IFingerPrintEvents_CaptureFingerOverEventHandler([In] int nError);

    [ComVisible(false)]
    public delegate void _IFingerPrintEvents_CaptureFingerStartEventHandler([In] int nError);

    /// <summary>
    /// Runtime-implemented class for the COM object; calls to the extern members are dispatched by
    /// the interop layer using the DispIds, and its events go through the event provider.
    /// </summary>
    [ComImport, ClassInterface(ClassInterfaceType.None), Guid("92EFAEED-BBB0-448A-8786-EB09D7C1E442"), ComSourceInterfaces("EvsaTor._IFingerPrintEvents\0\0"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class FingerPrintClass : IFingerPrint, FingerPrint, _IFingerPrintEvents_Event
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern bool CaptureFinger([In] short nMaxWaitTime, [In] int nMinWaitTime);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void CancelCapture();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void Close();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x10)]
        public virtual extern void Clear();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x15)]
        public virtual extern bool SetSensorType([In] _SENSORTYPE nSensorType);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16)]
        public virtual extern _SENSORTYPE GetCurSensorType();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
        public virtual extern bool MatchPicAndMinu([In, MarshalAs(UnmanagedType.Struct)] object FingerPic, [In, MarshalAs(UnmanagedType.Struct)] object FingerMinutiae);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        public virtual extern bool Match([In, MarshalAs(UnmanagedType.Struct)] object Minu1, [In, MarshalAs(UnmanagedType.Struct)] object Minu2);
        /// <summary>
        /// The DispIds here must match those in IFingerPrint, since both describe the same COM
        /// methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern bool Open();

        // Events
        public virtual extern event _IFingerPrintEvents_CaptureFingerOverEventHandler CaptureFingerOver;
        /// <summary>
        /// Adding or removing handlers here ends up in _IFingerPrintEvents_EventProvider.
        /// </summary>
        public virtual extern event _IFingerPrintEvents_CaptureFingerStartEventHandler CaptureFingerStart;
    }

    /// <summary>
    /// Dual interface, callable either through its vtable or through IDispatch with the DispIds
    /// listed.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("B874FD14-4591-47E9-BB60-041E11B3FD19")]
    public interface IFingerPrint
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        bool CaptureFinger([In] short nMaxWaitTime, [In] int nMinWaitTime);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void CancelCapture();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void Close();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x10)]
        void Clear();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x15)]
        bool SetSensorType([In] _SENSORTYPE nSensorType);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16)]
        _SENSORTYPE GetCurSensorType();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
        bool MatchPicAndMinu([In, MarshalAs(UnmanagedType.Struct)] object FingerPic, [In, MarshalAs(UnmanagedType.Struct)] object FingerMinutiae);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        bool Match([In, MarshalAs(UnmanagedType.Struct)] object Minu1, [In, MarshalAs(UnmanagedType.Struct)] object Minu2);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        bool Open();

    }
    /// <summary>
    /// Shares IFingerPrint's GUID and names FingerPrintClass as its CoClass, so "new FingerPrint()"
    /// in C# creates a FingerPrintClass and exposes both methods and events.
    /// </summary>
    [ComImport, Guid("B874FD14-4591-47E9-BB60-041E11B3FD19"), CoClass(typeof(FingerPrintClass))]
    public interface FingerPrint : IFingerPrint, _IFingerPrintEvents_Event
    {
    }

    public enum _ERRORNO
    {
        Err_CaptureStarted = 20,
        Err_DataFormat = 0x16,
        Err_DevClose = 4,
        Err_DeviceDirty = 0x12,
        Err_GetFunction = 2,
        Err_GetImage = 0x11,
        Err_Init = 3,
        Err_LoadLibrary = 1,
        Err_MemoryPoor = 0x13,
        Err_Opened = 0x15,
        Err_TimeOut = 0x10,
        Err_Unknow = 0x17,
        Succeed = 0
    }

    /// <summary>
    /// Dispatch-only outgoing interface that the sink helper implements; PreserveSig keeps the
    /// signatures as written, without HRESULT translation.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("3AF2D259-C35B-4620-9010-2DED84B10E73"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _IFingerPrintEvents
    {
        // Methods
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)]
        void CaptureFingerOver([In] int nError);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(2)]
        void CaptureFingerStart([In] int nError);
    }

    /// <summary>
    /// Links the source interface to the provider class that the runtime instantiates to service
    /// event subscriptions.
    /// </summary>
    [ComEventInterface(typeof(_IFingerPrintEvents), typeof(_IFingerPrintEvents_EventProvider))]
    public interface _IFingerPrintEvents_Event
    {
        event _IFingerPrintEvents_CaptureFingerOverEventHandler CaptureFingerOver;
        event _IFingerPrintEvents_CaptureFingerStartEventHandler CaptureFingerStart;
    }

    /// <summary>
    /// Two match modes, with values 1 and 2.
    /// </summary>
    public enum _MATCHMODE
    {
        MD_Exactitude = 2,
        MD_Speed = 1
    }

    /// <summary>
    /// Bit depths of 8 and 0x18 (24).
    /// </summary>
    public enum _OUTBMPCOLOR
    {
        Bmp_256bit = 8,
        Bmp_Real = 0x18
    }

    public enum _OUTTYPE
    {
        Out_Binary = 0,
        Out_String = 1
    }

    /// <summary>
    /// Ordered levels, from 1 (low) to 3 (high).
    /// </summary>
    public enum _SECURITYLEVEL
    {
        SL_High = 3,
        SL_Low = 1,
        SL_Mid = 2
    }

    /// <summary>
    /// Values accepted by SetSensorType and returned by GetCurSensorType.
    /// </summary>
    public enum _SENSORTYPE
    {
        Sensor_Capacitance = 0,
        Sensor_Optics = 1
    }
}
