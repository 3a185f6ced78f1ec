// The equipment program's part: one call of SecsGemSerialApplication a line.
using System.Text.Json;
using static System.Console;
using SecsGemSerial.Application;
using SecsGemSerial.Core;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;

// Null SECS options leave the timers and device ID at their defaults.
var app = new SecsGemSerialApplication("SMIF", new SerialOptions { PortName = args[0] }, null);
// Every other event gets a handler that prints its name, so each must be a parameterless
// NotifyCEIDEventHandler.
foreach (var e in typeof(SecsGemSerialApplication).GetEvents().Where(e => e.Name != "OnAlarm" && e.Name != "OnReceiveData"))
    e.AddEventHandler(app, new DelegateSecsGemEvent.NotifyCEIDEventHandler(() => WriteLine("event " + e.Name)));
app.OnAlarm += alarm => WriteLine("alarm " + alarm);
app.OnReceiveData += (sender, data) => WriteLine("< " + data);
SC.AddItem("SMIF.PortName", args[0]);
app.Initialize();
for (string line; (line = ReadLine()) != null; )
{
    var words = line.Split(' ');
    if (words[0] == "PushSC")
    {
        // "PushSC NAME VALUE" runs the operation, then prints the item's value.
        OP.DoOperation("SMIF.PushSC", words[1], words[2]);
        WriteLine(words[1] + " = " + SC.GetItemValue(words[1]));
        continue;
    }
    var method = typeof(SecsGemSerialApplication).GetMethod(words[0]);
    // The words after the method name fill its parameters in order, with enums parsed by name. Out
    // parameters start as null and Invoke writes them back, so the last value printed is, for
    // example, the reason.
    var values = method.GetParameters().Select((p, i) => p.IsOut ? null : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, words[i + 1]) : Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray();
    WriteLine(JsonSerializer.Serialize(method.Invoke(app, values)) + " " + values.LastOrDefault());
}
