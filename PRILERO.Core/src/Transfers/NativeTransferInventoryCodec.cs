/*
 * Checks and decodes a little-endian binary inventory made of a format tag, a record count, and
 * one record per occupied grid cell. Validate and Decode require the payload to end exactly at the
 * last record. ValidatePrefix stops after the records and returns how many bytes it consumed, so a
 * caller can read further data. All three go through ValidateCore, which reads with a
 * bounds-checked Cursor, rejects non-canonical encodings, and then checks each item against limits
 * from the currentPrefab callback. Decode also returns each item's cell, stack size and identity
 * bytes.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text;
namespace PRILERO.Core.Transfers {
 public sealed class NativeTransferPrefabLimits { public int MaximumStack { get; } public int MaximumQuality { get; } public int Variants { get; }
  public NativeTransferPrefabLimits(int maximumStack, int maximumQuality, int variants){MaximumStack=maximumStack;MaximumQuality=maximumQuality;Variants=variants;} }
 public sealed class NativeTransferRecord {
  private readonly byte[] identity; public int X { get; } public int Y { get; } public int Stack { get; }
  internal NativeTransferRecord(int x,int y,int stack,byte[] identity){X=x;Y=y;Stack=stack;this.identity=identity;}
  /// <summary>
  /// CopyIdentity hands out a clone so callers cannot alter the stored bytes; SameIdentity compares
  /// the bytes in order and is false for null.
  /// </summary>
  public byte[] CopyIdentity(){return (byte[])identity.Clone();} public bool SameIdentity(NativeTransferRecord other){return other!=null&&identity.SequenceEqual(other.identity);}
 }
 public static class NativeTransferInventoryCodec {
  /// <summary>
  /// Payloads over this size are refused outright, and a prefix read never looks past start plus
  /// this many bytes.
  /// </summary>
  public const int MaximumBytes=1048576;
  public static void Validate(byte[] payload,int width,int height,Func<int,NativeTransferPrefabLimits> currentPrefab)
  { if(payload==null)throw new ArgumentNullException(nameof(payload));if(payload.Length>MaximumBytes)throw new InvalidDataException("Unsupported bounded native inventory.");ValidateCore(payload,0,width,height,currentPrefab,true,null); }
  public static IReadOnlyList<NativeTransferRecord> Decode(byte[] payload,int width,int height,Func<int,NativeTransferPrefabLimits> currentPrefab)
  { if(payload==null)throw new ArgumentNullException(nameof(payload));if(payload.Length>MaximumBytes)throw new InvalidDataException("Unsupported bounded native inventory.");var result=new List<NativeTransferRecord>();ValidateCore(payload,0,width,height,currentPrefab,true,result);return result.AsReadOnly(); }
  public static int ValidatePrefix(byte[] payload,int offset,int width,int height,Func<int,NativeTransferPrefabLimits> currentPrefab){return ValidateCore(payload,offset,width,height,currentPrefab,false,null);}
  private static int ValidateCore(byte[] payload,int start,int width,int height,Func<int,NativeTransferPrefabLimits> currentPrefab,
   bool requireEnd,List<NativeTransferRecord> decoded) {
   if(payload==null)throw new ArgumentNullException(nameof(payload));if(currentPrefab==null)throw new ArgumentNullException(nameof(currentPrefab));
   // Each side is limited to 256 cells, so a single byte coordinate can address every cell.
   if(start<0||start>payload.Length||width<1||height<1||width>256||height>256)throw new InvalidDataException("Unsupported bounded native inventory.");
   var c=new Cursor(payload,start,(int)Math.Min((long)payload.Length,start+(long)MaximumBytes));if(c.Int()!=110)throw new InvalidDataException("Unknown native inventory format.");
   // The count cannot exceed the number of grid cells; duplicate cells are caught per record
   // below.
   int count=c.UShort();if(count>width*height)throw new InvalidDataException("Unsupported native item count.");
   var used=new HashSet<int>();var prefabs=new List<(int Id,int Stack,int Quality,int Variant)>(count);var spans=new List<(int Start,int End,int X,int Y,int Stack,int StackOffset)>(count);
   for(int i=0;i<count;i++){
    // The value must be nonnegative and survive scaling by 0.01 and then 100 in single precision
    // unchanged, so it would not shift if normalized that way.
    int rawStart=c.Offset;int item=c.Int();var durability=item*0.01f*100f;
    if(item<0||durability>int.MaxValue||(int)durability!=item)throw new InvalidDataException("Native durability would normalize.");
    byte x=c.Byte(),y=c.Byte(),equipped=c.Byte();
    if(x>=width||y>=height||!used.Add(y*width+x))throw new InvalidDataException("Invalid or duplicate native item cell.");
    // stackOffset keeps the offset of the two stack bytes, or -1 when they are absent; it is used
    // later to drop them from the identity bytes.
    byte flags=c.Byte();int quality=(flags&4)==0?1:c.UShort();int stackOffset=(flags&8)==0?-1:c.Offset;
    int stack=(flags&8)==0?1:c.UShort();int variant=(flags&16)==0?0:c.Int();
    if(quality<1||stack<1||variant<0)throw new InvalidDataException("Invalid native item scalar.");
    // Absent quality and stack default to 1 and an absent variant to 0. A flagged field that
    // equals its default is rejected, so every item has a single encoding.
    if((((flags&4)!=0&&quality==1)||((flags&8)!=0&&stack==1)||((flags&16)!=0&&variant==0)))throw new InvalidDataException("Noncanonical native scalar flags.");
    // Bit 32 marks a nonzero 64-bit value followed by a text of at most 16 KiB, which is checked
    // but not kept.
    if((flags&32)!=0){if(c.Long()==0)throw new InvalidDataException("Noncanonical native crafter flag.");c.Text(16*1024,false);}
    // Bit 64 is mandatory, and the identity read next must be nonzero.
    if((flags&64)==0)throw new InvalidDataException("Native item lacks prefab identity.");
    int id=c.Int();if(id==0)throw new InvalidDataException("Native item has no registered identity.");
    // Bit 128 adds 1 to 2048 key-value text pairs. Keys must be distinct under ordinal comparison;
    // values are only checked.
    if((flags&128)!=0){int n=c.NumItems();if(n<1||n>2048)throw new InvalidDataException("Unsupported native metadata count.");var keys=new HashSet<string>(StringComparer.Ordinal);
     for(int j=0;j<n;j++){if(!keys.Add(c.Text(16*1024,true)))throw new InvalidDataException("Duplicate native metadata key.");c.Text(64*1024,false);}}
    // Only the lowest bit of the trailing byte may be set.
    if((c.Byte()&~1)!=0)throw new InvalidDataException("Unknown native cheat flags.");
    prefabs.Add((id,stack,quality,variant));spans.Add((rawStart,c.Offset,x,y,stack,stackOffset));
   }
   // Limits are checked only after all records are read, so the callback runs only on payloads
   // whose layout is valid.
   if(requireEnd&&c.Offset!=payload.Length)throw new InvalidDataException("Trailing native inventory data.");
   // Failures: a null limit set, limits outside 1 to 65535, or an item over its stack or quality
   // limit. Variant 0 always passes, while any other variant must be below Variants.
   foreach(var item in prefabs){var limits=currentPrefab(item.Id);
    if(limits==null||limits.MaximumStack<1||limits.MaximumStack>ushort.MaxValue||limits.MaximumQuality<1||limits.MaximumQuality>ushort.MaxValue||limits.Variants<0||item.Stack>limits.MaximumStack||item.Quality>limits.MaximumQuality||(item.Variant!=0&&item.Variant>=limits.Variants))
     throw new InvalidDataException("Native item is not supported by its current registered prefab.");}
    // Identity bytes omit record offsets 4–5, the stack bytes, and bit 8 of offset 7, so records
    // differing only in those fields compare as the same identity.
    if(decoded!=null)foreach(var item in spans){var bytes=new List<byte>(item.End-item.Start);for(int i=item.Start;i<item.End;i++){int r=i-item.Start;if(r==4||r==5||(item.StackOffset>=0&&(i==item.StackOffset||i==item.StackOffset+1)))continue;bytes.Add(r==7?(byte)(payload[i]&~8):payload[i]);}decoded.Add(new NativeTransferRecord(item.X,item.Y,item.Stack,bytes.ToArray()));}
    // Bytes consumed, counted from start.
    return c.Offset-start;
  }
  /// <summary>
  /// Reads little-endian values from a window that ends at end. The UTF-8 decoder is strict, so
  /// invalid bytes raise an exception instead of being replaced.
  /// </summary>
  private sealed class Cursor { private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);private readonly byte[] bytes;private int offset;private readonly int end;
   internal Cursor(byte[] bytes,int start,int end){this.bytes=bytes;offset=start;this.end=end;}
   /// <summary>
   /// Require fails on negative counts and on any read past end, turning truncation into
   /// InvalidDataException.
   /// </summary>
   internal int Offset{get{return offset;}}private void Require(int count){if(count<0||count>end-offset)throw new InvalidDataException("Truncated native inventory.");}
   internal byte Byte(){Require(1);return bytes[offset++];}internal int UShort(){return Byte()|(Byte()<<8);}internal int Int(){return Byte()|(Byte()<<8)|(Byte()<<16)|(Byte()<<24);}internal long Long(){return (uint)Int()|((long)Int()<<32);}
   /// <summary>
   /// A byte below 128 is the count itself. Otherwise its low seven bits and the next byte form a
   /// 15-bit count, which must be at least 128: bytes 0x81 0x00 give 256, while 0x80 0x05 is
   /// rejected.
   /// </summary>
   internal int NumItems(){byte first=Byte();if(first<128)return first;int v=((first&127)<<8)|Byte();if(v<128)throw new InvalidDataException("Noncanonical native metadata count.");return v;}
   /// <summary>
   /// Lengths use seven bits per byte, low group first, with the high bit meaning another byte
   /// follows; bytes 0x96 0x01 give 22 plus 128, so 150. A fifth byte may carry only four bits, and
   /// a zero final byte after the first is non-canonical. The text is fully decoded to validate
   /// UTF-8 even when it is not retained.
   /// </summary>
   internal string Text(int maximum,bool retain){uint length=0;int shift=0;do{byte b=Byte();if(shift==28&&(b&248)!=0)throw new InvalidDataException("Native text length overflow.");length|=((uint)(b&127))<<shift;if((b&128)==0){if(shift!=0&&b==0)throw new InvalidDataException("Noncanonical native text length.");break;}shift+=7;}while(shift<=28);if(shift>28)throw new InvalidDataException("Native text length overflow.");if(length>maximum)throw new InvalidDataException("Native text exceeds bound.");Require((int)length);try{Utf8.GetCharCount(bytes,offset,(int)length);string result=retain?Utf8.GetString(bytes,offset,(int)length):null;offset+=(int)length;return result;}catch(DecoderFallbackException){throw new InvalidDataException("Malformed native UTF-8.");}}
  }
 }
}
