// Stand-in for the EvsaTor COM server and its fingerprint reader, which can't be had off Windows.
// It does the runtime's part for a COM object's events, so that the library's own event provider and sink helper run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace EvsaTor.Stubs
{
    /// <summary>
    /// Acts as both the reader and its COM connection point. The library's event provider is
    /// created when the first handler is added, and it advises sinks here. CaptureFinger then calls
    /// Start and Over on each advised sink, and Over gets Err_TimeOut when no finger was placed.
    /// </summary>
    public sealed class FingerPrintStandIn : FingerPrint, ComTypes.IConnectionPointContainer, ComTypes.IConnectionPoint, IDisposable
    {
        private readonly Dictionary<int, _IFingerPrintEvents> sinks = new Dictionary<int, _IFingerPrintEvents>();
        private int lastCookie;
        private _IFingerPrintEvents_Event eventProvider;
        private bool opened;
        private _SENSORTYPE sensorType;
        private byte[] finger;

        public int AdvisedSinks => sinks.Count;

        public event _IFingerPrintEvents_CaptureFingerOverEventHandler CaptureFingerOver
        {
            add { EventProvider().CaptureFingerOver += value; }
            remove { EventProvider().CaptureFingerOver -= value; }
        }

        public event _IFingerPrintEvents_CaptureFingerStartEventHandler CaptureFingerStart
        {
            add { EventProvider().CaptureFingerStart += value; }
            remove { EventProvider().CaptureFingerStart -= value; }
        }

        private _IFingerPrintEvents_Event EventProvider()
        {
            if (eventProvider == null)
            {
                ComEventInterfaceAttribute attribute = typeof(_IFingerPrintEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>();
                eventProvider = (_IFingerPrintEvents_Event)Activator.CreateInstance(attribute.EventProvider, this);
            }
            return eventProvider;
        }

        public void Dispose()
        {
            (eventProvider as IDisposable)?.Dispose();
        }

        public void FindConnectionPoint(ref Guid riid, out ComTypes.IConnectionPoint ppCP)
        {
            // An unknown interface id gives null here, whereas COM's FindConnectionPoint fails
            // with CONNECT_E_NOCONNECTION, which .NET raises as an exception.
            ppCP = riid == typeof(_IFingerPrintEvents).GUID ? this : null;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++lastCookie;
            sinks.Add(pdwCookie, (_IFingerPrintEvents)pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            // An unknown cookie is ignored here, unlike COM's Unadvise, which returns
            // CONNECT_E_NOCONNECTION.
            sinks.Remove(dwCookie);
        }

        public void EnumConnectionPoints(out ComTypes.IEnumConnectionPoints ppEnum) => throw new NotImplementedException();
        public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();
        public void GetConnectionPointContainer(out ComTypes.IConnectionPointContainer ppCPC) => throw new NotImplementedException();
        public void EnumConnections(out ComTypes.IEnumConnections ppEnum) => throw new NotImplementedException();

        public bool Open()
        {
            opened = true;
            return true;
        }

        public void Close()
        {
            opened = false;
        }

        public bool SetSensorType(_SENSORTYPE nSensorType)
        {
            sensorType = nSensorType;
            return true;
        }

        public _SENSORTYPE GetCurSensorType()
        {
            return sensorType;
        }

        public void PlaceFinger(byte[] template)
        {
            finger = template;
        }

        public bool CaptureFinger(short nMaxWaitTime, int nMinWaitTime)
        {
            if (!opened)
            {
                return false;
            }
            foreach (_IFingerPrintEvents sink in sinks.Values)
            {
                sink.CaptureFingerStart((int)enumErrorNo.Succeed);
            }
            enumErrorNo result = finger != null ? enumErrorNo.Succeed : enumErrorNo.Err_TimeOut;
            foreach (_IFingerPrintEvents sink in sinks.Values)
            {
                sink.CaptureFingerOver((int)result);
            }
            return true;
        }

        public void CancelCapture()
        {
            finger = null;
        }

        public void Clear()
        {
            finger = null;
        }

        public bool Match(object Minu1, object Minu2)
        {
            return Minu1 is byte[] first && Minu2 is byte[] second && first.SequenceEqual(second);
        }

        public bool MatchPicAndMinu(object FingerPic, object FingerMinutiae)
        {
            return Match(FingerPic, FingerMinutiae);
        }
    }
}
