/*
 * Acts as the GEM host for one load port over a SecsILink opened as host. Each request method
 * builds a SECS-II body, sends the primary through Call, and turns the reply into a result; when
 * it fails, the reason goes in the out parameter. Incoming primaries reach HandleMessage on the
 * link's dispatch thread, which answers them and passes set alarms and event reports to
 * SerialEquipment. Requests only reach the device after Initilize has opened the port and started
 * the heartbeat that keeps IsConnected current.
 */
using System.Text;
using SecsGemSerial.Core.Model;
using static SecsGemSerial.Core.SecsItem;

namespace SecsGemSerial.Core;

public class SecsGemSerialEquipment
{
    private readonly string _moduleName;
    private readonly SecsGemSerialOptions _secsOptions;
    private readonly SecsILink _link;
    private Timer _heartbeat;

    public event EventHandler<string> OnReceiveData;

    public ISerialEquipment SerialEquipment { get; set; }

    public bool IsConnected { get; private set; }

    public SecsGemSerialEquipment(string moduleName, SerialOptions serialOptions, SecsGemSerialOptions secsOptions)
    {
        _moduleName = moduleName;
        _secsOptions = secsOptions ?? new SecsGemSerialOptions();
        _link = new SecsILink(serialOptions, _secsOptions, true);
        _link.OnMessage += HandleMessage;
    }

    public bool Initilize(out string error)
    {
        if (!_link.Open(out error))
            return false;
        // The timer has no due time until Heartbeat re-arms it. The first beat runs here,
        // synchronously, so IsConnected is set when this returns, and the call can block until the
        // T2 retries or T3 run out.
        _heartbeat = new Timer(Heartbeat);
        Heartbeat(null);
        return true;
    }

    // Re-armed after each beat, so a slow one never overlaps the next.
    private void Heartbeat(object state)
    {
        IsConnected = _link.Send(1, 1, null, out _) != null;
        _heartbeat.Change(_secsOptions.HeartbeatInterval, Timeout.Infinite);
    }

    private void HandleMessage(SecsMessage message)
    {
        OnReceiveData?.Invoke(this, message.ToString());
        var item = message.Item;
        // Stream and function form one key, so S6F11 gives 611. Replies to this host's own
        // requests fall through after OnReceiveData.
        switch (message.Stream * 100 + message.Function)
        {
            case 101:
                _link.Reply(message, L());
                break;
            case 501:
                // The acknowledgement goes out first, so the equipment's wait ends before the
                // alarm is logged and passed on.
                _link.Reply(message, B(0));
                // Bit 0x80 of the alarm code marks the alarm as set; cleared alarms are only
                // logged.
                bool set = (item[0].Value & 0x80) != 0;
                SerialLogMamager.Instance.Info(_moduleName + " alarm " + item[1].Value + (set ? " set: " : " cleared: ") + item[2].Text);
                if (set)
                    SerialEquipment?.NotifyAlarm(item[1].Value.ToString());
                break;
            case 611:
                _link.Reply(message, B(0));
                SerialEquipment?.NotifyEvent((int)item[1].Value);
                break;
        }
    }

    // The reply, or null and a reason when none came or its ack is not 0 (SSACK: "NO").
    private SecsItem Call(int stream, int function, SecsItem body, string ackName, out string reason)
    {
        var item = _link.Send(stream, function, body, out reason)?.Item;
        if (item == null || ackName == null)
            return item;
        // A list reply holds its ack first, except for SSACK replies, which hold it second; any
        // other reply is itself the ack.
        var ack = item.Format == List ? item[ackName == "SSACK" ? 1 : 0] : item;
        string code = ack.Format == Ascii ? ack.Text : ack.Value.ToString();
        // ASCII acks pass on "NO" and numeric acks on 0. For example, an HCACK of 2 gives null and
        // the reason "HCACK 2".
        if (code == (ack.Format == Ascii ? "NO" : "0"))
            return item;
        reason = ackName + " " + code;
        return null;
    }

    public SmifData QueryAllSvids(out string reason)
    {
        var r = Call(1, 3, L(), null, out reason);
        // The reply must hold its six values in this order; an AccessMode of 0 reads as Manual and
        // 1 as Auto.
        return r == null ? null : new SmifData { PodPresent = r[0].Value != 0, Locked = r[1].Value != 0, Open = r[2].Value != 0, AccessMode = (EnumData.EnumAccessMode)r[3].Value, Remote = r[4].Value != 0, CarrierId = r[5].Text };
    }

    public bool FormattedStatusRequest(out string reason) => Call(1, 5, B(0), null, out reason) != null;

    public bool EnableReport(bool enableReport, out string reason) => Call(2, 37, L(Boolean(enableReport), L()), "ERACK", out reason) != null;

    public bool LocalControl(out string reason) => Call(1, 15, null, "OFLACK", out reason) != null;

    public bool RemoteControl(out string reason) => Call(1, 17, null, "ONLACK", out reason) != null;

    /// <summary>
    /// The command name is sent upper-cased, so Lock becomes "LOCK", with an empty parameter list.
    /// </summary>
    public bool RemoteCommand(EnumData.EnumRemoteCmd remoteCmd, out string reason) => Call(2, 41, L(A(remoteCmd.ToString().ToUpperInvariant()), L()), "HCACK", out reason) != null;

    public bool Loopback(string abs, out string reason)
    {
        // The bytes go out as binary and the echo is read back as ASCII, so for "hello" the same
        // five bytes must return.
        string echo = Call(2, 25, B(Encoding.ASCII.GetBytes(abs)), null, out reason)?.Text;
        reason = echo == null || echo == abs ? reason : "loopback returned " + echo;
        return echo == abs;
    }

    public bool AutoMode(byte lpId, out string reason) => Call(3, 27, L(U1(1), L(U1(lpId))), "CAACK", out reason) != null;

    public bool ManualMode(byte lpId, out string reason) => Call(3, 27, L(U1(0), L(U1(lpId))), "CAACK", out reason) != null;

    public string TagReadRequest(out string reason) => Call(18, 9, A("1"), "SSACK", out reason)?[2].Text;

    public bool WriteTag(string data, out string reason) => Call(18, 11, L(A("1"), A(data)), "SSACK", out reason) != null;

    public bool EnabledAlarm(bool enable, string alarm, out string reason) => Call(5, 3, L(B((byte)(enable ? 0x80 : 0)), U4(uint.Parse(alarm))), "ACKC5", out reason) != null;
}
