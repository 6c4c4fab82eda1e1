/*
 * Builds a fixed item-remove request carrying one item with the Prefab and Stack constants, and
 * reads a peer's reply to tell which of two item layouts it used. Classify checks that the reply
 * echoes that item, skips the fields both layouts share, and passes what is left to Tail.
 */
using System;
using System.IO;
using System.Text;

namespace PRILERO.Vendor.MultiUserChest {
  /// Builds the write-path probe request and classifies a peer's answer to it.
  static class FormatProbe {
    public const string Prefab = "Wood";
    public const int Stack = 1;

    /// <summary>
    /// The id goes first so that Classify can read it back from the answer. The writer's default
    /// UTF-8 matches the encoding Classify reads with.
    /// </summary>
    public static byte[] Request(int requestId) {
      using (var memory = new MemoryStream()) {
        using (var writer = new BinaryWriter(memory)) {
          writer.Write(requestId);
          writer.Write(-1);
          writer.Write(-1);
          writer.Write(-1);
          writer.Write(-1);
          writer.Write(0);
          writer.Write(true);
          writer.Write(Prefab);
          writer.Write(Stack);
          writer.Write(100f);
          writer.Write(0);
          writer.Write(0);
          writer.Write(1);
          writer.Write(0);
          writer.Write(0L);
          writer.Write("");
          writer.Write(0);
          writer.Write(false);
          writer.Write(false);
          writer.Write(0);
          writer.Flush();
          return memory.ToArray();
        }
      }
    }

    /// 2: the layout with the cheated flag, 1: the layout without it, 0: unparsable or a
    /// layout not recognised. requestId holds whatever id the answer starts with.
    public static int Classify(byte[] answer, out int requestId) {
      requestId = 0;
      if (answer == null || answer.Length < 4) return 0;
      try {
        using (var reader = new BinaryReader(new MemoryStream(answer, false), Encoding.UTF8)) {
          // requestId is set as soon as these four bytes are read. A reply that fails later still
          // reports its id, so the caller can match it even though the result is 0.
          requestId = reader.ReadInt32();
          var success = reader.ReadBoolean();
          var upgrade = reader.ReadInt32();
          var cheated = reader.ReadBoolean();
          // Only a reply with success false, upgrade 0, cheated false and a following true
          // boolean, carrying the probe's own item back, goes on to the layout check.
          if ((success || upgrade != 0)
              || cheated
              || !reader.ReadBoolean()) {
            return 0;
          }
          var prefab = reader.ReadString();
          var stack = reader.ReadInt32();
          if (!StringComparer.Ordinal.Equals(prefab, Prefab)
              || stack != Stack) {
            return 0;
          }
          reader.ReadSingle();
          reader.ReadInt32();
          reader.ReadInt32();
          reader.ReadInt32();
          reader.ReadInt32();
          reader.ReadInt64();
          reader.ReadString();
          reader.ReadInt32();
          reader.ReadBoolean();
          return Tail(answer, (int)reader.BaseStream.Position);
        }
      } catch (Exception ex) when (ex is IOException || ex is FormatException
                                     || ex is ArgumentException) {
        // A reply that ends early throws EndOfStreamException, which is an IOException, so it
        // classifies as 0. Other exception types still propagate.
        return 0;
      }
    }

    /// 1 for a tail of four zero bytes, 2 for five, 0 for anything else.
    public static int Tail(byte[] message, int start) {
      // Example: if the shared fields end at position 25 of a 30-byte reply, size is 5. All five
      // bytes zero gives 2, and any non-zero byte gives 0.
      var size = message.Length - start;
      if (size != 4 && size != 5) return 0;
      for (var i = start; i < message.Length; i++) {
        if (message[i] != 0) return 0;
      }
      return size == 4 ? 1 : 2;
    }
  }
}
