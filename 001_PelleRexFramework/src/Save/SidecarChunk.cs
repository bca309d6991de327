/*
 * One stored block: packed ID, version, payload, payload hash and owning namespace, which is empty
 * by default.
 */
namespace PelleRex.Framework.Save;

public sealed class SidecarChunk
{
    public uint Id;
    public int Version;
    public byte[] Payload;
    public uint Hash;

    public string IdText { get { return SidecarFile.UnpackId(Id); } }

    public string Namespace = "";
}
