namespace SecsGemSerial.Application.Strings
{
    public static class StringPool
    {
        public static string GetString0() { return "SMIF"; }

        public static string GetString2() { return " Please check the serial port."; }
    }
}
