/*
 * One status snapshot, which QueryAllSvids fills in order from the six items of an S1F4 reply.
 */
namespace SecsGemSerial.Core.Model;

public class SmifData
{
    public bool PodPresent { get; set; }
    public bool Locked { get; set; }
    public bool Open { get; set; }
    public EnumData.EnumAccessMode AccessMode { get; set; }
    public bool Remote { get; set; }
    public string CarrierId { get; set; }
}
