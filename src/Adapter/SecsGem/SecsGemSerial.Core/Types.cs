/*
 * Shared types: the callback interface HandleMessage reports to, option classes whose timers are
 * in milliseconds, and a logger that writes timestamped lines to the console.
 */
namespace SecsGemSerial.Core;

public interface ISerialEquipment
{
    void NotifyAlarm(string alarm);
    void NotifyEvent(int ceid);
}

public class DelegateSecsGemEvent
{
    public delegate void NotifyAlarmEventHandler(string alarm);
    public delegate void NotifyCEIDEventHandler();
}

public class EnumData
{
    /// <summary>
    /// Manual is 0 and Auto is 1, matching the U1 cast in QueryAllSvids.
    /// </summary>
    public enum EnumAccessMode { Manual, Auto }
    /// <summary>
    /// The names are sent upper-cased as S2F41 commands.
    /// </summary>
    public enum EnumRemoteCmd { Home, Load, Unload, Lock, Unlock, Open, Close }
}

public class SerialOptions
{
    public string PortName { get; set; }
    public int BaudRate { get; set; } = 9600;
}

public class SecsGemSerialOptions
{
    /// <summary>
    /// Goes into the two device-ID bytes of every block header.
    /// </summary>
    public int DeviceId { get; set; }
    public int T1 { get; set; } = 500;
    public int T2 { get; set; } = 10000;
    public int T3 { get; set; } = 45000;
    public int RetryLimit { get; set; } = 3;
    public int HeartbeatInterval { get; set; } = 10000;
}

public class SerialLogMamager
{
    public static SerialLogMamager Instance { get; } = new();

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + message);
}
