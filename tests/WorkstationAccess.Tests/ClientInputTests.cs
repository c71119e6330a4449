/*
 * The client's two input paths are tested here. One is the local HTTP listener that receives scans
 * and motion over GET, raising CardScanned and updating MotionDetected. The other is the strict
 * line parsers and port picker of SerialRfidReader. Together they show which inputs are accepted,
 * how uids are normalised, and which port is chosen when the pinned one is missing.
 */
using System.Net;
using WorkstationAccessClient;
using Xunit;

namespace WorkstationAccess.Tests;

public sealed class ClientInputTests
{
    [Fact]
    public async Task HttpListenerTakesScansAndMotion()
    {
        int port = StandInServer.FreePort();

        // The 3 passed here is the reader number that comes back alongside each scanned uid.
        using var listener = new ClientHttpListener(port, 3);
        // CardScanned fires on the listener's side, so a TaskCompletionSource lets the test await
        // it, bounded by a five-second WaitAsync.
        var scanned = new TaskCompletionSource<(string, int)>();
        listener.CardScanned += (uid, reader) => scanned.TrySetResult((uid, reader));
        listener.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/scan?uid=04a1b2c3")).StatusCode);
        // The lowercase uid from the query string arrives upper-cased.
        Assert.Equal(("04A1B2C3", 3), await scanned.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/motion?state=1")).StatusCode);
        Assert.True(listener.MotionDetected);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/motion?state=0")).StatusCode);
        Assert.False(listener.MotionDetected);

        // A uid with trailing non-hex letters, a three-digit uid and a non-numeric motion state
        // all get 400, while an unknown path gets 404, not 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/scan?uid=04A1B2C3ZZ")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/scan?uid=123")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/motion?state=on")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/unlock")).StatusCode);
    }

    [Fact]
    public void SerialLinesAreParsedStrictly()
    {
        // Leading spaces and a trailing carriage return are tolerated, and the hex is upper-cased
        // just as over HTTP.
        Assert.True(SerialRfidReader.TryParseScanLine(" Scan: 04a1b2c3\r", out string uid));
        Assert.Equal("04A1B2C3", uid);
        Assert.False(SerialRfidReader.TryParseScanLine("Scan: 123", out _));
        // Both a three-digit uid and a seventeen-digit uid are rejected, so length is bounded at
        // both ends.
        Assert.False(SerialRfidReader.TryParseScanLine("Scan: 0123456789ABCDEF0", out _));

        // The keyword and the state word match regardless of case, but only DETECTED and clear are
        // known states.
        Assert.True(SerialRfidReader.TryParseMotionLine("motion: DETECTED", out bool detected));
        Assert.True(detected);
        Assert.True(SerialRfidReader.TryParseMotionLine("Motion: clear", out detected));
        Assert.False(detected);
        Assert.False(SerialRfidReader.TryParseMotionLine("Motion: maybe", out _));

        Assert.True(SerialRfidReader.TryParsePirFaultLine("PIR: FAULT stuck_high", out bool faulted));
        Assert.True(faulted);
        Assert.True(SerialRfidReader.TryParsePirFaultLine("PIR: OK", out faulted));
        Assert.False(faulted);
        // A fault line may carry a detail after FAULT, but OK followed by extra text is rejected.
        Assert.False(SerialRfidReader.TryParsePirFaultLine("PIR: OK now", out _));
    }

    [Fact]
    public void SelectPortPrefersThePinThenAUsbReaderThenTheOnlyPort()
    {
        var plain = new SerialPortInfo("COM1", "Communications Port");
        var bluetooth = new SerialPortInfo("COM3", "Standard Serial over Bluetooth link");
        var usb = new SerialPortInfo("COM7", "USB-SERIAL CH340");

        // The pin matches case-insensitively. When the pin is absent, the USB adapter wins over
        // the Bluetooth link, and a lone port is used even if it is Bluetooth.
        Assert.Equal("COM1", SerialRfidReader.SelectPort(new[] { plain, bluetooth, usb }, "com1").PortName);
        Assert.Equal("COM7", SerialRfidReader.SelectPort(new[] { plain, bluetooth, usb }, "COM9").PortName);
        Assert.Equal("COM3", SerialRfidReader.SelectPort(new[] { bluetooth }, "COM9").PortName);
        // With no USB port and more than one candidate, a named pin is returned as-is even though
        // it is not present, while a blank pin yields COM1 from these candidates.
        Assert.Equal("COM9", SerialRfidReader.SelectPort(new[] { plain, bluetooth }, "COM9").PortName);
        Assert.Equal("COM1", SerialRfidReader.SelectPort(new[] { plain, bluetooth }, "").PortName);
        // With no ports at all and a blank pin, a fixed fallback name is returned.
        Assert.Equal("COM4", SerialRfidReader.SelectPort(Array.Empty<SerialPortInfo>(), " ").PortName);
    }
}
