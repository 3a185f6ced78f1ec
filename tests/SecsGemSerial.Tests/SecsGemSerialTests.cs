/*
 * Runs the adapter against the SmifDevice over a socat pseudo-terminal pair. One Rig is shared by
 * every test in the class, so the device's state and the event queue carry over from test to test.
 * Expect ends each check by requiring half a second with no further event. BlocksOnTheWire instead
 * plays the equipment by hand on its own port pair and checks the exact bytes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using SecsGemSerial.Application;
using SecsGemSerial.Core;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Xunit;
using Cmd = SecsGemSerial.Core.EnumData.EnumRemoteCmd;

namespace SecsGemSerial.Tests;

public class Rig : IDisposable
{
    public readonly BlockingCollection<string> Events = new();
    public readonly SmifDevice.SmifDevice Smif;
    public readonly SecsGemSerialApplication App;
    private readonly Process _socat;

    public Rig()
    {
        // The device opens its end before Initialize, so the first heartbeat is answered. The
        // handlers are added afterwards, so nothing raised during Initialize is queued.
        App = Adapter(out _socat, out var device);
        Smif = new SmifDevice.SmifDevice(device);
        App.Initialize();
        foreach (var e in typeof(SecsGemSerialApplication).GetEvents().Where(e => e.Name != "OnAlarm" && e.Name != "OnReceiveData"))
            e.AddEventHandler(App, new DelegateSecsGemEvent.NotifyCEIDEventHandler(() => Events.Add(e.Name)));
        App.OnAlarm += alarm => Events.Add("alarm " + alarm);
    }

    // An adapter on a socat pair of ports.
    public static SecsGemSerialApplication Adapter(out Process socat, out string device)
    {
        string name = "/tmp/smif-" + Guid.NewGuid();
        // socat links two raw, non-echoing terminals at the paths ending in h and d; the
        // assignment inside the string also sets device.
        socat = Process.Start("socat", $"pty,raw,echo=0,link={name}h pty,raw,echo=0,link={device = name + "d"}");
        // Waits up to five seconds for both links to exist; the result is not checked.
        SpinWait.SpinUntil(() => File.Exists(name + "h") && File.Exists(name + "d"), 5000);
        return new SecsGemSerialApplication("SMIF", new SerialOptions { PortName = name + "h" }, null);
    }

    public void Dispose() => _socat.Kill();
}

public class SecsGemSerialTests(Rig rig) : IClassFixture<Rig>
{
    private readonly SecsGemSerialApplication _app = rig.App;

    // The stand-in's lines bring these events and no others.
    private void Expect(string[] lines, params string[] events)
    {
        foreach (var line in lines)
            rig.Smif.Command(line);
        foreach (var expected in events)
            Assert.Equal(expected, rig.Events.TryTake(out var e, 5000) ? e : "nothing");
        Assert.False(rig.Events.TryTake(out _, 500));
    }

    /// <summary>
    /// Remote control comes first, since the device answers HCACK 2 to commands under local
    /// control.
    /// </summary>
    private void Remote(Cmd command) => Assert.True(_app.RemoteControl(out _) && _app.RemoteCommand(command, out _));

    [Fact]
    public void Connects()
    {
        Assert.True(_app.IsConnected);
        // Open fails on this path, so no heartbeat runs and IsConnected stays false.
        var missing = new SecsGemSerialApplication("LP2", new SerialOptions { PortName = "/tmp/no-such-port" }, null);
        missing.Initialize();
        Assert.False(missing.IsConnected);
    }

    [Fact]
    public void EventReportsRaiseTheirEvents()
    {
        Expect(["event 2", "event 11", "event 43"], "OnPodPlaced", "OnLoadCysleStartedPlatForm1", "OnE84PodPresent");
    }

    [Fact]
    public void AlarmsRaiseOnAlarmWhenSetAndEnabled()
    {
        // "clear 7" sends alarm code 0, which raises nothing.
        Expect(["alarm 7 Door open", "clear 7"], "alarm 7");
        Assert.True(_app.EnableAlarm(false, "7", out _));
        // The device does not report a disabled alarm at all.
        Expect(["alarm 7 Door open"]);
        Assert.True(_app.EnableAlarm(true, "7", out _));
        Expect(["alarm 7 Door open"], "alarm 7");
    }

    [Fact]
    public void StatusAndTagFollowTheLoadPort()
    {
        // A present pod lets LOCK set the lock; these events stay queued until Expect.
        rig.Smif.Command("event 2");
        Remote(Cmd.Lock);
        Assert.True(_app.WriteTag("CARRIER1", out _));
        Assert.Equal("CARRIER1", _app.TagReadRequest(out _));
        var data = _app.QueryAllSvids(out _);
        Assert.True(data.PodPresent && data.Locked && data.Remote && !data.Open && data.CarrierId == "CARRIER1");
        Assert.True(_app.FormattedStatusRequest(out _));
        Expect([], "OnPodPlaced", "OnPortLockCompleted");
    }

    [Fact]
    public void RemoteCommandsRunOnlyInRemoteControl()
    {
        Assert.True(_app.LocalControl(out _));
        // Call turns the device's HCACK 2 into null and this reason.
        Assert.False(_app.RemoteCommand(Cmd.Home, out var reason));
        Assert.Equal("HCACK 2", reason);
        Remote(Cmd.Home);
        Expect([], "OnHomeCycleStarted", "OnHomeCycleCompleted");
    }

    [Fact]
    public void Loopback() => Assert.True(_app.Loopback("hello", out _));

    [Fact]
    public void EnableReportTurnsEventsOffAndOn()
    {
        Assert.True(_app.EnableReport(false, out _));
        Remote(Cmd.Open);
        // With reports off, OPEN's events are never sent.
        Expect([]);
        Assert.True(_app.EnableReport(true, out _));
        Remote(Cmd.Close);
        Expect([], "OnPortCloseStarted", "OnPortCloseCompleted");
    }

    [Fact]
    public void AccessModeSwitches()
    {
        Assert.True(_app.AutoMode(1, out _));
        Expect([], "OnEnterAutoMode");
        // The device reports a U1 of 1, which reads as Auto.
        Assert.Equal(EnumData.EnumAccessMode.Auto, _app.QueryAllSvids(out _).AccessMode);
        Assert.True(_app.ManualMode(1, out _));
        Expect([], "OnEnterManualMode");
    }

    [Fact]
    public void PushSCSetsOnlyConfiguredItems()
    {
        SC.AddItem("SMIF.PortName", "/dev/ttyS0");
        // Only the configured item changes; the unknown name is not added.
        OP.DoOperation("SMIF.PushSC", "SMIF.PortName", "/dev/ttyS1");
        OP.DoOperation("SMIF.PushSC", "SMIF.Unknown", "x");
        Assert.Equal("/dev/ttyS1", SC.GetItemValue("SMIF.PortName"));
        Assert.False(SC.ContainsItem("SMIF.Unknown"));
    }

    [Fact]
    public void BlocksOnTheWire()
    {
        var app = Rig.Adapter(out var socat, out var device);
        using var port = new SerialPort(device) { ReadTimeout = 5000 };
        port.Open();
        string received = "";
        app.OnReceiveData += (sender, data) => received += data;
        // Initialize runs on another task, so this side can answer the handshake.
        Task.Run(app.Initialize);
        // The first heartbeat, S1F1 W: length, header, checksum.
        Assert.Equal(0x05, port.ReadByte());
        port.Write([0x04], 0, 1);
        // The header bytes sum to 0x81 + 1 + 0x80 + 1 + 1 = 0x104, which gives the last two bytes.
        Assert.Equal([10, 0, 0, 0x81, 1, 0x80, 1, 0, 0, 0, 1, 0x01, 0x04], Enumerable.Range(0, 13).Select(i => port.ReadByte()));
        port.Write([0x06], 0, 1);
        // S1F2 L[0]: a wrong checksum is NAKed and dropped.
        byte[] reply = [12, 0x80, 0, 1, 2, 0x80, 1, 0, 0, 0, 1, 1, 0, 0x01, 0x07];
        foreach (var answer in new[] { 0x15, 0x06 })
        {
            port.Write([0x05], 0, 1);
            Assert.Equal(0x04, port.ReadByte());
            port.Write(reply, 0, reply.Length);
            Assert.Equal(answer, port.ReadByte());
            // The header and body sum to 0x106, so the block ending in 0x07 is NAKed after a T1 of
            // silence, and the one ending in 0x06 is ACKed.
            reply[14] = 0x06;
        }
        Assert.True(SpinWait.SpinUntil(() => app.IsConnected && received != "", 5000));
        // Only the accepted block reaches OnReceiveData; a body of 01-00 is an empty list.
        Assert.Equal("S1F2 01-00", received);
        socat.Kill();
    }
}
