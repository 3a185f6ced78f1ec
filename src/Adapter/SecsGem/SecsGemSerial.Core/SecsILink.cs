/*
 * Runs the SECS-I block protocol on one serial port. After Open, a listener thread polls for ENQ
 * and receives blocks. A second thread drains the received queue into OnMessage, so handlers may
 * call Send and wait for a reply that only the listener can deliver. Send numbers each primary by
 * its system bytes and waits up to T3 for the reply with the same number, which Receive hands
 * over. Listen and Put both lock the port, so one block handshake never interleaves with another.
 */
using System.Collections.Concurrent;
using System.IO.Ports;

namespace SecsGemSerial.Core;

// SECS-I (SEMI E4) on a serial port, one block a message, as host or as equipment.
public class SecsILink
{
    private const byte ENQ = 0x05, EOT = 0x04, ACK = 0x06, NAK = 0x15;

    private readonly SerialOptions _serialOptions;
    private readonly SecsGemSerialOptions _options;
    private readonly bool _host;
    private SerialPort _port;
    /// <summary>
    /// Interlocked increments give each Send its own system number, starting at 1.
    /// </summary>
    private int _system;
    private readonly BlockingCollection<SecsMessage> _received = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<SecsMessage>> _replies = new();

    // Every message received, replies included, in order on one worker thread.
    public event Action<SecsMessage> OnMessage;

    public SecsILink(SerialOptions serialOptions, SecsGemSerialOptions options, bool host)
    {
        _serialOptions = serialOptions;
        _options = options;
        _host = host;
    }

    public bool Open(out string error)
    {
        try
        {
            _port = new SerialPort(_serialOptions.PortName, _serialOptions.BaudRate);
            _port.Open();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        error = "";
        new Thread(Listen) { IsBackground = true }.Start();
        new Thread(() =>
        {
            foreach (var message in _received.GetConsumingEnumerable())
                OnMessage?.Invoke(message);
        }) { IsBackground = true }.Start();
        return true;
    }

    // A primary, with the W-bit: its reply, or null and a reason.
    public SecsMessage Send(int stream, int function, SecsItem body, out string reason)
    {
        uint system = (uint)Interlocked.Increment(ref _system);
        // The entry is registered before sending, so a reply that arrives during transmission is
        // still matched.
        var reply = _replies[system] = new TaskCompletionSource<SecsMessage>();
        reason = Put(stream, function, system, body);
        if (reason == "" && !reply.Task.Wait(_options.T3))
            reason = "T3 timeout";
        _replies.TryRemove(system, out _);
        return reason == "" ? reply.Task.Result : null;
    }

    public string Reply(SecsMessage primary, SecsItem body) => Put(primary.Stream, primary.Function + 1, primary.System, body);

    private string Put(int stream, int function, uint system, SecsItem body)
    {
        int id = _options.DeviceId;
        // The header holds the R-bit (set only when sending as equipment) with the device ID, then
        // the W-bit on odd functions with the stream, then the function, then the E-bit with block
        // number 1, then the system bytes, high byte first.
        var block = new List<byte> { 0, (byte)((_host ? 0 : 0x80) | id >> 8), (byte)id, (byte)(function % 2 << 7 | stream), (byte)function, 0x80, 1 };
        block.AddRange(BitConverter.GetBytes(system).Reverse());
        body?.Write(block);
        if (block.Count > 255)
            return "S" + stream + "F" + function + " is over 244 bytes";
        block[0] = (byte)(block.Count - 1);
        // The checksum is the sum of the header and body bytes; its low 16 bits are sent high byte
        // first.
        int sum = block.Skip(1).Sum(b => b);
        block.AddRange([(byte)(sum >> 8), (byte)sum]);
        try
        {
            lock (_port)
                return Transmit(block.ToArray());
        }
        catch (Exception ex)
        {
            return "not connected: " + ex.Message;
        }
    }

    private void Listen()
    {
        try
        {
            while (true)
            {
                lock (_port)
                    if (_port.BytesToRead > 0 && _port.ReadByte() == ENQ)
                        Receive();
                Thread.Sleep(10);
            }
        }
        catch (Exception ex)
        {
            // Any port error ends listening for good.
            SerialLogMamager.Instance.Error("SECS-I line closed: " + ex.Message);
        }
    }

    private string Transmit(byte[] block)
    {
        string reason = "";
        // RetryLimit counts retries, so the default of 3 allows four attempts.
        for (int retry = 0; retry <= _options.RetryLimit; retry++)
        {
            Write(ENQ);
            int b;
            do
                b = ReadByte(_options.T2);
            while (b >= 0 && b != EOT && !(_host && b == ENQ));
            if (b == ENQ)
            {
                // Contention: the equipment is master.
                Receive();
                // A contention does not use up an attempt.
                retry--;
            }
            else if (b < 0)
                reason = "T2 timeout: no EOT";
            else
            {
                _port.Write(block, 0, block.Length);
                b = ReadByte(_options.T2);
                if (b == ACK)
                    return "";
                reason = b == NAK ? "NAK" : "T2 timeout: no ACK";
            }
        }
        return reason;
    }

    private void Receive()
    {
        Write(EOT);
        // The length byte may take up to T2 to arrive and each later byte up to T1; the loop reads
        // the block plus its two checksum bytes.
        int length = ReadByte(_options.T2);
        var block = new List<byte>();
        for (int b; block.Count < length + 2 && (b = ReadByte(_options.T1)) >= 0; )
            block.Add((byte)b);
        // A block is rejected when its length falls outside 10 to 254 (a timed-out length is -1),
        // when bytes are missing or when the checksum differs. The line is then drained until it
        // stays quiet for T1, and NAKed.
        if (length < 10 || length > 254 || block.Count < length + 2 || block.Take(length).Sum(b => b) != (block[length] << 8 | block[length + 1]))
        {
            while (ReadByte(_options.T1) >= 0) { }
            Write(NAK);
            return;
        }
        Write(ACK);
        // Device ID and R-bit are not checked; the W-bit is masked off the stream.
        var message = new SecsMessage { Stream = block[2] & 0x7F, Function = block[3], System = (uint)(block[6] << 24 | block[7] << 16 | block[8] << 8 | block[9]), Body = block.Skip(10).Take(length - 10).ToArray() };
        // A reply still goes on to OnMessage after completing the waiting Send.
        if (message.Function % 2 == 0 && _replies.TryRemove(message.System, out var reply))
            reply.TrySetResult(message);
        _received.Add(message);
    }

    private int ReadByte(int timeout)
    {
        _port.ReadTimeout = timeout;
        try
        {
            return _port.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
    }

    private void Write(byte b) => _port.Write([b], 0, 1);
}
