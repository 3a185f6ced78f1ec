// Stand-in for the SMIF load port: answers the adapter as SECS-I equipment.
using SecsGemSerial.Core;
using static SecsGemSerial.Core.SecsItem;

namespace SmifDevice;

public class SmifDevice
{
    private readonly SecsILink _link;
    private readonly HashSet<uint> _disabledAlarms = new();
    private bool _podPresent, _locked, _open, _auto, _remote = true, _reports = true;
    private string _carrierId = "";

    public SmifDevice(string portName)
    {
        _link = new SecsILink(new SerialOptions { PortName = portName }, new SecsGemSerialOptions(), false);
        _link.OnMessage += Handle;
        if (!_link.Open(out var error))
            throw new InvalidOperationException(error);
    }

    public static void Main(string[] args)
    {
        var device = new SmifDevice(args[0]);
        for (string line; (line = Console.ReadLine()) != null; )
            device.Command(line);
        Thread.Sleep(Timeout.Infinite);
    }

    // `event N`, `alarm N TEXT` or `clear N`.
    public void Command(string line)
    {
        var words = line.Split(new[] { ' ' }, 3);
        uint id = uint.Parse(words[1]);
        if (words[0] == "event" && id is 1 or 2)
            _podPresent = id == 2;
        if (words[0] == "event")
            Events(id);
        else if (!_disabledAlarms.Contains(id))
            _link.Send(5, 1, L(B((byte)(words[0] == "alarm" ? 0x80 : 0)), U4(id), A(words.Length > 2 ? words[2] : "")), out _);
    }

    private void Events(params uint[] ceids)
    {
        foreach (var ceid in ceids)
            if (_reports)
                _link.Send(6, 11, L(U4(0), U4(ceid), L()), out _);
    }

    private void Handle(SecsMessage message)
    {
        Console.WriteLine("< " + message);
        var item = message.Item;
        switch (message.Stream * 100 + message.Function)
        {
            case 101: _link.Reply(message, L()); break;
            case 103:
            case 105: _link.Reply(message, L(Boolean(_podPresent), Boolean(_locked), Boolean(_open), U1((byte)(_auto ? 1 : 0)), Boolean(_remote), A(_carrierId))); break;
            case 115:
            case 117: _remote = message.Function == 17; _link.Reply(message, B(0)); break;
            case 225: _link.Reply(message, B(item.Data)); break;
            case 237: _reports = item[0].Value != 0; _link.Reply(message, B(0)); break;
            case 241: _link.Reply(message, L(B((byte)(_remote ? 0 : 2)), L())); if (_remote) RemoteCommand(item[0].Text); break;
            case 327: _auto = item[0].Value == 1; _link.Reply(message, L(U1(0), L())); Events(_auto ? 3u : 4u); break;
            case 503: if (item[0].Value >= 0x80) _disabledAlarms.Remove(item[1].Value); else _disabledAlarms.Add(item[1].Value); _link.Reply(message, B(0)); break;
            case 1809: _link.Reply(message, L(A("1"), A("NO"), A(_carrierId), L())); break;
            case 1811: _carrierId = item[1].Text; _link.Reply(message, L(A("1"), A("NO"), L())); break;
        }
    }

    private void RemoteCommand(string command)
    {
        switch (command)
        {
            case "HOME": Events(17, 18); break;
            case "LOAD": Events(11, 12); break;
            case "UNLOAD": Events(14, 15); break;
            case "LOCK": _locked = _podPresent; Events(_podPresent ? 31u : 33u); break;
            case "UNLOCK": _locked = false; Events(32); break;
            case "OPEN": _open = true; Events(36, 34); break;
            case "CLOSE": _open = false; Events(37, 35); break;
        }
    }
}
