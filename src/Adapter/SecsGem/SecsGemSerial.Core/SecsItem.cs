/*
 * Builds, writes and parses SECS-II items for SecsILink message bodies; SecsMessage parses its
 * body again on each Item access.
 */
using System.Text;

namespace SecsGemSerial.Core;

// A SECS-II item (SEMI E5): a list, or data of one format.
public class SecsItem
{
    /// <summary>
    /// Format codes are decimal here, while SEMI E5 writes them in octal, so ASCII (octal 20) is
    /// 16.
    /// </summary>
    public const int List = 0, Ascii = 16;

    public int Format;
    public byte[] Data = [];
    public List<SecsItem> Items = new();

    public SecsItem this[int index] => Items[index];
    public string Text => Encoding.ASCII.GetString(Data);
    /// <summary>
    /// The bytes are read as a big-endian unsigned number: [0x01, 0x04] gives 260, and empty data
    /// gives 0.
    /// </summary>
    public uint Value => Data.Aggregate(0u, (value, b) => value << 8 | b);

    public static SecsItem L(params SecsItem[] items) => new() { Items = items.ToList() };
    public static SecsItem B(params byte[] data) => new() { Format = 8, Data = data };
    public static SecsItem Boolean(bool value) => new() { Format = 9, Data = [(byte)(value ? 1 : 0)] };
    public static SecsItem A(string text) => new() { Format = Ascii, Data = Encoding.ASCII.GetBytes(text) };
    public static SecsItem U1(byte value) => new() { Format = 41, Data = [value] };
    public static SecsItem U4(uint value) => new() { Format = 44, Data = BitConverter.GetBytes(value).Reverse().ToArray() };

    public void Write(List<byte> output)
    {
        // The format byte is the code shifted left two bits, with a count of one length byte. A
        // list's length counts its items, another item's counts its data bytes, and child items
        // follow.
        output.Add((byte)(Format << 2 | 1));
        output.Add((byte)(Format == List ? Items.Count : Data.Length));
        output.AddRange(Data);
        Items.ForEach(item => item.Write(output));
    }

    // Reads one item; its length takes 1 to 3 bytes.
    public static SecsItem Read(Queue<byte> data)
    {
        // The top six bits of the first byte give the format, and the low two bits give the number
        // of length bytes.
        var item = new SecsItem { Format = data.Peek() >> 2 };
        int length = 0;
        for (int count = data.Dequeue() & 3; count > 0; count--)
            length = length << 8 | data.Dequeue();
        if (item.Format != List)
            item.Data = Enumerable.Range(0, length).Select(i => data.Dequeue()).ToArray();
        for (int i = 0; item.Format == List && i < length; i++)
            item.Items.Add(Read(data));
        return item;
    }
}

public class SecsMessage
{
    public int Stream, Function;
    public uint System;
    public byte[] Body;

    public SecsItem Item => Body.Length == 0 ? null : SecsItem.Read(new Queue<byte>(Body));

    /// <summary>
    /// For example, an S1F2 holding an empty list prints "S1F2 01-00".
    /// </summary>
    public override string ToString() => "S" + Stream + "F" + Function + " " + BitConverter.ToString(Body);
}
