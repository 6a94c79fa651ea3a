// The library's example: runs the reader through the stand-in in stubs/. On Windows it would be: FingerPrint reader = new FingerPrint();
using System;
using System.Text;
using EvsaTor;
using EvsaTor.Stubs;

FingerPrintStandIn standIn = new FingerPrintStandIn();
FingerPrint reader = standIn;
reader.CaptureFingerStart += nError => Console.WriteLine($"CaptureFingerStart {(enumErrorNo)nError}");
reader.CaptureFingerOver += nError => Console.WriteLine($"CaptureFingerOver {(enumErrorNo)nError}");

reader.Open();
reader.SetSensorType(_SENSORTYPE.Sensor_Optics);
Console.WriteLine($"Sensor type {reader.GetCurSensorType()}");
// No finger is placed yet, so CaptureFingerOver reports Err_TimeOut for this capture.
reader.CaptureFinger(5, 1);
// Needs two arguments; with fewer, indexing args throws IndexOutOfRangeException.
byte[] finger = Encoding.UTF8.GetBytes(args[0]);
standIn.PlaceFinger(finger);
reader.CaptureFinger(5, 1);
Console.WriteLine($"Match {args[0]} with {args[1]}: {reader.Match(finger, Encoding.UTF8.GetBytes(args[1]))}");
// The same text gives equal bytes, so this line always prints True.
Console.WriteLine($"Match {args[0]} with {args[0]}: {reader.Match(finger, Encoding.UTF8.GetBytes(args[0]))}");
reader.Clear();
reader.Close();
standIn.Dispose();
