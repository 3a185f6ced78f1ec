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

// The adapter on one end of a socat pair of ports, the load port stand-in on the other, its events recorded.
public class Rig : IDisposable
{
    public readonly BlockingCollection<string> Events = new();
    public readonly SmifDevice.SmifDevice Smif;
    public readonly SecsGemSerialApplication App;
    public string Received = "";
    private readonly Process _socat;

    public Rig()
    {
        string ports = Pair(out _socat);
        Smif = new SmifDevice.SmifDevice(ports + "dev");
        App = new SecsGemSerialApplication("SMIF", new SerialOptions { PortName = ports + "host" }, null);
        foreach (var e in typeof(SecsGemSerialApplication).GetEvents().Where(e => e.Name != "OnAlarm" && e.Name != "OnReceiveData"))
            e.AddEventHandler(App, new DelegateSecsGemEvent.NotifyCEIDEventHandler(() => Events.Add(e.Name)));
        App.OnAlarm += alarm => Events.Add("alarm " + alarm);
        App.OnReceiveData += (sender, data) => Received += data + "\n";
        App.Initialize();
    }

    public static string Pair(out Process socat)
    {
        string name = "/tmp/smif-" + Guid.NewGuid().ToString("N");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={name}host pty,raw,echo=0,link={name}dev");
        SpinWait.SpinUntil(() => File.Exists(name + "host") && File.Exists(name + "dev"), 5000);
        return name;
    }

    public void Dispose() => _socat.Kill();
}

public class SecsGemSerialTests : IClassFixture<Rig>
{
    private readonly Rig _rig;
    private readonly SecsGemSerialApplication _app;
    private string _reason;

    public SecsGemSerialTests(Rig rig)
    {
        _rig = rig;
        _app = rig.App;
        while (rig.Events.TryTake(out _, 300)) { }
    }

    private void Expect(params string[] events)
    {
        foreach (var expected in events)
            Assert.Equal(expected, _rig.Events.TryTake(out var e, 5000) ? e : "nothing");
        Assert.False(_rig.Events.TryTake(out _, 500));
    }

    private void Remote(Cmd command) => Assert.True(_app.RemoteControl(out _reason) && _app.RemoteCommand(command, out _reason), _reason);

    [Fact]
    public void Connects()
    {
        Assert.True(_app.IsConnected);
        var missing = new SecsGemSerialApplication("LP2", new SerialOptions { PortName = "/tmp/no-such-port" }, null);
        missing.Initialize();
        Assert.False(missing.IsConnected);
    }

    [Fact]
    public void EventReportsRaiseTheirEvents()
    {
        _rig.Smif.Command("event 2");
        _rig.Smif.Command("event 11");
        _rig.Smif.Command("event 43");
        Expect("OnPodPlaced", "OnLoadCysleStartedPlatForm1", "OnE84PodPresent");
        Assert.Contains("S6F11 ", _rig.Received);
    }

    [Fact]
    public void AlarmsRaiseOnAlarmWhenSetAndEnabled()
    {
        _rig.Smif.Command("alarm 7 Door open");
        _rig.Smif.Command("clear 7");
        Expect("alarm 7");
        Assert.True(_app.EnableAlarm(false, "7", out _reason), _reason);
        _rig.Smif.Command("alarm 7 Door open");
        Expect();
        Assert.True(_app.EnableAlarm(true, "7", out _reason), _reason);
        _rig.Smif.Command("alarm 7 Door open");
        Expect("alarm 7");
    }

    [Fact]
    public void StatusAndTagFollowTheLoadPort()
    {
        _rig.Smif.Command("event 2");
        Remote(Cmd.Lock);
        Assert.True(_app.WriteTag("CARRIER1", out _reason), _reason);
        Assert.Equal("CARRIER1", _app.TagReadRequest(out _reason));
        var data = _app.QueryAllSvids(out _reason);
        Assert.True(data.PodPresent && data.Locked && data.Remote && !data.Open && data.CarrierId == "CARRIER1");
        Assert.True(_app.FormattedStatusRequest(out _reason), _reason);
    }

    [Fact]
    public void RemoteCommandsRunOnlyInRemoteControl()
    {
        Assert.True(_app.LocalControl(out _reason), _reason);
        Assert.False(_app.RemoteCommand(Cmd.Home, out _reason));
        Assert.Equal("HCACK 2", _reason);
        Remote(Cmd.Home);
        Expect("OnHomeCycleStarted", "OnHomeCycleCompleted");
    }

    [Fact]
    public void Loopback() => Assert.True(_app.Loopback("hello", out _reason), _reason);

    [Fact]
    public void EnableReportTurnsEventsOffAndOn()
    {
        Assert.True(_app.EnableReport(false, out _reason), _reason);
        Remote(Cmd.Open);
        Expect();
        Assert.True(_app.EnableReport(true, out _reason), _reason);
        Remote(Cmd.Close);
        Expect("OnPortCloseStarted", "OnPortCloseCompleted");
    }

    [Fact]
    public void AccessModeSwitches()
    {
        Assert.True(_app.AutoMode(1, out _reason), _reason);
        Expect("OnEnterAutoMode");
        Assert.Equal(EnumData.EnumAccessMode.Auto, _app.QueryAllSvids(out _reason).AccessMode);
        Assert.True(_app.ManualMode(1, out _reason), _reason);
        Expect("OnEnterManualMode");
    }

    [Fact]
    public void PushSCSetsOnlyConfiguredItems()
    {
        SC.AddItem("SMIF.PortName", "/dev/ttyS0");
        OP.DoOperation("SMIF.PushSC", "SMIF.PortName", "/dev/ttyS1");
        OP.DoOperation("SMIF.PushSC", "SMIF.Unknown", "x");
        Assert.Equal("/dev/ttyS1", SC.GetItemValue("SMIF.PortName"));
        Assert.False(SC.ContainsItem("SMIF.Unknown"));
    }

    [Fact]
    public void BlocksOnTheWire()
    {
        string ports = Rig.Pair(out var socat);
        using var port = new SerialPort(ports + "dev") { ReadTimeout = 5000 };
        port.Open();
        var app = new SecsGemSerialApplication("SMIF", new SerialOptions { PortName = ports + "host" }, null);
        int received = 0;
        app.OnReceiveData += (sender, data) => received++;
        Task.Run(app.Initialize);
        // The first heartbeat, S1F1 W: length, header, checksum.
        Assert.Equal(0x05, port.ReadByte());
        port.Write(new byte[] { 0x04 }, 0, 1);
        var block = Enumerable.Range(0, 13).Select(i => (byte)port.ReadByte()).ToArray();
        Assert.Equal(new byte[] { 10, 0, 0, 0x81, 1, 0x80, 1, 0, 0, 0, 1, 0x01, 0x04 }, block);
        port.Write(new byte[] { 0x06 }, 0, 1);
        // Its reply S1F2 L[0] with a wrong checksum is NAKed and dropped, then with the right one ACKed.
        var reply = new byte[] { 12, 0x80, 0, 1, 2, 0x80, 1, 0, 0, 0, 1, 1, 0, 0x01, 0x07 };
        foreach (var answer in new byte[] { 0x15, 0x06 })
        {
            port.Write(new byte[] { 0x05 }, 0, 1);
            Assert.Equal(0x04, port.ReadByte());
            port.Write(reply, 0, reply.Length);
            Assert.Equal(answer, port.ReadByte());
            reply[14] = 0x06;
        }
        Assert.True(SpinWait.SpinUntil(() => app.IsConnected && received > 0, 5000));
        Assert.Equal(1, received);
        socat.Kill();
    }
}
