/*
 * Returns fixed texts: the name "SMIF" and a note to check the serial port.
 */
namespace SecsGemSerial.Application.Strings;

public static class StringPool
{
    public static string GetString0() => "SMIF";

    public static string GetString2() => " Please check the serial port.";
}
