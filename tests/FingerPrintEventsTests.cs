using System.Collections.Generic;
using EvsaTor;
using EvsaTor.Stubs;
using Xunit;

public class FingerPrintEventsTests
{
    [Fact]
    public void CaptureEventsReceiveTheReadersCode()
    {
        FingerPrintStandIn standIn = new FingerPrintStandIn();
        FingerPrint reader = standIn;
        List<int> started = new List<int>();
        List<int> over = new List<int>();
        reader.CaptureFingerStart += started.Add;
        reader.CaptureFingerOver += over.Add;
        reader.Open();

        // No finger is placed yet, so Over gets Err_TimeOut while Start still gets Succeed. The
        // capture after PlaceFinger gives Succeed to both.
        reader.CaptureFinger(5, 1);
        standIn.PlaceFinger(new byte[] { 1, 2, 3 });
        reader.CaptureFinger(5, 1);

        Assert.Equal(new[] { (int)enumErrorNo.Succeed, (int)enumErrorNo.Succeed }, started);
        Assert.Equal(new[] { (int)enumErrorNo.Err_TimeOut, (int)enumErrorNo.Succeed }, over);
    }

    [Fact]
    public void RemovingOneOfTwoHandlersKeepsTheOther()
    {
        FingerPrintStandIn standIn = new FingerPrintStandIn();
        FingerPrint reader = standIn;
        List<int> kept = new List<int>();
        List<int> removed = new List<int>();
        _IFingerPrintEvents_CaptureFingerOverEventHandler removedHandler = removed.Add;
        reader.CaptureFingerOver += kept.Add;
        reader.CaptureFingerOver += removedHandler;
        reader.Open();

        reader.CaptureFingerOver -= removedHandler;
        reader.CaptureFinger(5, 1);

        Assert.Single(kept);
        Assert.Empty(removed);
        // The two handlers were advised as two sinks, so removing one is expected to unadvise only
        // its own sink and leave one.
        Assert.Equal(1, standIn.AdvisedSinks);
    }

    [Fact]
    public void DisposeUnadvisesEverySink()
    {
        FingerPrintStandIn standIn = new FingerPrintStandIn();
        FingerPrint reader = standIn;
        reader.CaptureFingerStart += nError => { };
        reader.CaptureFingerOver += nError => { };

        standIn.Dispose();

        Assert.Equal(0, standIn.AdvisedSinks);
    }
}
