using System.IO;

namespace PelleRex.Framework.Save;

/// <summary>
/// One block of a mod's state in the save sidecar. Id is four printable ASCII characters and
/// Version the layout it writes; Read is given the version the block was written with.
/// </summary>
public interface IModSaveChunk
{
    string Id { get; }

    int Version { get; }

    /// <summary>记录数，只用于日志。</summary>
    int Count { get; }

    void Write(BinaryWriter writer);

    void Read(BinaryReader reader, int version);

    // 恢复到新档时的默认状态。
    void Clear();
}
