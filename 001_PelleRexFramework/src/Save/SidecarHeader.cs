namespace PelleRex.Framework.Save;

/// <summary>
/// 旁车文件头：配对用的主存档字节数，其余只进日志。
/// </summary>
public sealed class SidecarHeader
{
    public byte Format;
    public long SaveLength;
    public long SaveTicks;
    public long GameTick;
}
