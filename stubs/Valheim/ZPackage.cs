// Stand-in for Valheim's ZPackage (the game's binary message buffer), written from the plug-in's calls.
// Little-endian values and length-prefixed UTF-8 strings in one stream that is written and read with a shared position.
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, new UTF8Encoding(false, true));
        m_reader = new BinaryReader(m_stream, new UTF8Encoding(false, true));
    }

    /// <summary>A package over a copy of the bytes, read from the start.</summary>
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage package) => Write(package.GetArray());
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }
    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Byte array longer than the package.");
        return m_reader.ReadBytes(length);
    }
    public ZPackage ReadPackage() => new(ReadByteArray());
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    // The item format's compact fields (ItemDrop.ItemData.Save/Load).
    internal void WriteUShort(int data) => m_writer.Write(checked((ushort)data));
    internal int ReadUShort() => m_reader.ReadUInt16();

    /// <summary>A count in one byte below 128, else in two (high bit set on the first).</summary>
    internal void WriteNumItems(int count)
    {
        if (count < 128) m_writer.Write((byte)count);
        else
        {
            m_writer.Write((byte)(0x80 | (checked((ushort)count) >> 8)));
            m_writer.Write((byte)(count & 0xFF));
        }
    }

    internal int ReadNumItems()
    {
        byte first = m_reader.ReadByte();
        return first < 128 ? first : ((first & 0x7F) << 8) | m_reader.ReadByte();
    }

    /// <summary>Everything written, whatever the read position.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}
