/*
 * Checks that the exchange account, a balance in thousandths of an EMC plus the unlocked item IDs,
 * is saved per save game in the framework's sidecar file, and that the sidecar's rules hold. Those
 * rules are: pairing with the save by file length, keeping other namespaces' chunks, skipping
 * newer chunk versions and bad hashes, and reading the older format. Helpers build raw account
 * payloads and write forged sidecars next to a real save, which is then loaded through the host to
 * see what the account holds. Each test starts from a new game with the panel open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelleRex.Exchange.Trade;
using PelleRex.Framework.Save;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The EMC account per save through the framework's sidecar, and the sidecar's rules.</summary>
    [Collection("host")]
    public sealed class SaveTests
    {
        private readonly HostFixture h;

        public SaveTests(HostFixture fixture)
        {
            h = fixture;
            h.Run("newgame");
            if (!h.Run("screen").Contains("[PelleRex.ExchangePanelBody]")) h.Run("key K");
        }

        private string Dsv(string name) => Path.Combine(h.Root, "Save", name + ".dsv");
        private string Sidecar(string name) => Path.Combine(h.Root, "Save", name + ".mod.dat");

        /// <summary>
        /// The payload is a long balance in thousandths, an int count, and then that many int item
        /// IDs.
        /// </summary>
        private static byte[] Account(long milli, params int[] ids)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(milli);
                w.Write(ids.Length);
                foreach (int id in ids) w.Write(id);
            }
            return ms.ToArray();
        }

        private void WriteSidecar(string name, byte format, SidecarChunk chunk)
        {
            // The header stores the save file's current length, so a forged sidecar still pairs
            // with its save.
            var header = new SidecarHeader { Format = format, SaveLength = new FileInfo(Dsv(name)).Length };
            Assert.True(SidecarFile.TryWrite(Sidecar(name), header, new List<SidecarChunk> { chunk }, out _));
        }

        /// <summary>
        /// The hash defaults to FNV-1a of the payload, and passing another value forges a checksum
        /// mismatch.
        /// </summary>
        private static SidecarChunk Chunk(string ns, int version, byte[] payload, uint? hash = null) => new SidecarChunk
        {
            Namespace = ns, Id = SidecarFile.PackId("EMC1"), Version = version, Payload = payload, Hash = hash ?? SidecarFile.Fnv1a(payload),
        };

        [Fact]
        public void BalanceAndUnlocksComeBackPerSaveAndOtherwiseStartAtZero()
        {
            // 500 sand gives 5 EMC and 2 iron gives 2 EMC, so the saved account holds 7 EMC with
            // two unlocks.
            h.Run("sand 500", "click 卖出沙土", "hand 铁块 2", "click PelleRex.ExchangePanelBody", "save acct");
            Assert.True(File.Exists(Sidecar("acct")));
            // EMC earned after the save is dropped when loading, which restores 7.
            h.Run("sand 900", "click 卖出沙土");
            Assert.Contains("余额 7 EMC，解锁 2 项", h.Run("load acct"));
            Assert.True(EmcAccount.IsUnlocked(1101));
            h.Run("newgame");
            Assert.Equal(0, EmcAccount.Balance);

            h.Run("sand 500", "click 卖出沙土", "save bare");
            // With no sidecar, the load starts the account at zero instead of keeping the old
            // balance.
            File.Delete(Sidecar("bare"));
            Assert.Contains("本局从 0 EMC 开始", h.Run("load bare"));
            Assert.Equal(0, EmcAccount.Balance);

            h.Run("sand 500", "click 卖出沙土", "save moved");
            // One extra byte changes the save's length, so it no longer matches the stored
            // SaveLength and the account is not loaded.
            File.AppendAllText(Dsv("moved"), "x");
            Assert.Contains("不配对", h.Run("load moved"));
            Assert.Equal(0, EmcAccount.Balance);
        }

        [Fact]
        public void ChunksOfAnotherNamespaceSurviveAWrite()
        {
            h.Run("save shared");
            Assert.True(SidecarFile.TryRead(Sidecar("shared"), out SidecarHeader header, out List<SidecarChunk> chunks, out _));
            // A chunk under another namespace is added to check that the plug-in's own write keeps
            // it.
            chunks.Add(new SidecarChunk { Namespace = "Other.Mod", Id = SidecarFile.PackId("OTH1"), Version = 1, Payload = new byte[] { 7 }, Hash = SidecarFile.Fnv1a(new byte[] { 7 }) });
            Assert.True(SidecarFile.TryWrite(Sidecar("shared"), header, chunks, out _));
            h.Run("sand 300", "click 卖出沙土", "save shared");
            Assert.True(SidecarFile.TryRead(Sidecar("shared"), out _, out chunks, out _));
            Assert.Contains(chunks, c => c.Namespace == "Other.Mod" && c.IdText == "OTH1" && c.Payload[0] == 7);
            // A single chunk of the plug-in's own namespace shows that saving replaces its chunk
            // instead of appending another.
            Assert.Single(chunks, c => c.Namespace == "PelleRex.Exchange");
        }

        [Fact]
        public void NewerVersionsAndBadHashesAreSkippedAndOldFormatFilesStillRead()
        {
            h.Run("save rules");
            // Chunk version 2 is newer than the reader accepts, so it is skipped.
            WriteSidecar("rules", 2, Chunk("PelleRex.Exchange", 2, Account(9000, 1101)));
            Assert.Contains("跳过版本过新的数据块 PelleRex.Exchange/EMC1 v2", h.Run("load rules"));
            Assert.Equal(0, EmcAccount.Balance);

            WriteSidecar("rules", 2, Chunk("PelleRex.Exchange", 1, Account(9000, 1101), hash: 1));
            Assert.Contains("数据块校验失败", h.Run("load rules"));
            Assert.Equal(0, EmcAccount.Balance);

            // A format-1 file with an empty namespace is still read as the account: 9000
            // thousandths gives 9 EMC, and only one of the two IDs, 1101, counts as an unlock.
            WriteSidecar("rules", 1, Chunk("", 1, Account(9000, 1101, -4)));
            Assert.Contains("余额 9 EMC，解锁 1 项", h.Run("load rules"));
            Assert.True(EmcAccount.IsUnlocked(1101));
        }
    }
}
