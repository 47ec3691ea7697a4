// Stands in for Thrift.Protocol of the Apache Thrift C# library (old synchronous API): the protocol base, the binary
// and compact protocols as Thrift's wire format defines them, and skipping of unknown fields.
using System;
using System.Collections.Generic;
using System.Text;
using Thrift.Transport;

namespace Thrift.Protocol
{
    /// <summary>
    /// Values go out and come back through paired Write and Read calls on a TProtocol subclass,
    /// which turns them into bytes on its transport. The binary protocol writes fixed-size
    /// big-endian fields and needs no state between calls. The compact protocol keeps per-struct
    /// state: a stack of last field ids and a pending bool field. So its struct, field and bool
    /// calls must come in nested Begin/End order, and each bool field's WriteFieldBegin must be
    /// followed by its WriteBool. TProtocolUtil.Skip walks an unread value of any type through the
    /// same Read calls.
    /// </summary>
    public enum TType : byte { Stop = 0, Void = 1, Bool = 2, Byte = 3, Double = 4, I16 = 6, I32 = 8, I64 = 10, String = 11, Struct = 12, Map = 13, Set = 14, List = 15 }

    public enum TMessageType { Call = 1, Reply = 2, Exception = 3, Oneway = 4 }

    public struct TMessage
    {
        public TMessage(string name, TMessageType type, int seqid) { Name = name; Type = type; SeqID = seqid; }
        public string Name; public TMessageType Type; public int SeqID;
    }

    public struct TStruct
    {
        public TStruct(string name) { Name = name; }
        public string Name;
    }

    public struct TField
    {
        public TField(string name, TType type, short id) { Name = name; Type = type; ID = id; }
        public string Name; public TType Type; public short ID;
    }

    public struct TList
    {
        public TList(TType elementType, int count) { ElementType = elementType; Count = count; }
        public TType ElementType; public int Count;
    }

    public struct TSet
    {
        public TSet(TType elementType, int count) { ElementType = elementType; Count = count; }
        public TType ElementType; public int Count;
    }

    public struct TMap
    {
        public TMap(TType keyType, TType valueType, int count) { KeyType = keyType; ValueType = valueType; Count = count; }
        public TType KeyType; public TType ValueType; public int Count;
    }

    [Serializable]
    public class TProtocolException : TException
    {
        /// <summary>
        /// The library's TProtocolException also defines NOT_IMPLEMENTED (5) and DEPTH_LIMIT (6),
        /// reports its kind through getType() rather than a Type property, and has constructors
        /// without a message or without a type. This stub has only the five codes, the property and
        /// the one constructor.
        /// </summary>
        public const int UNKNOWN = 0, INVALID_DATA = 1, NEGATIVE_SIZE = 2, SIZE_LIMIT = 3, BAD_VERSION = 4;
        public int Type { get; }
        public TProtocolException(int type, string message) : base(message) { Type = type; }
    }

    public interface TProtocolFactory
    {
        TProtocol GetProtocol(TTransport trans);
    }

    public abstract class TProtocol : IDisposable
    {
        protected TTransport trans;
        protected TProtocol(TTransport trans) { this.trans = trans; }
        public TTransport Transport => trans;
        public void Dispose() => trans?.Close();

        public abstract void WriteMessageBegin(TMessage message);
        public virtual void WriteMessageEnd() { }
        public virtual void WriteStructBegin(TStruct struc) { }
        public virtual void WriteStructEnd() { }
        public abstract void WriteFieldBegin(TField field);
        public virtual void WriteFieldEnd() { }
        public abstract void WriteFieldStop();
        public abstract void WriteMapBegin(TMap map);
        public virtual void WriteMapEnd() { }
        public abstract void WriteListBegin(TList list);
        public virtual void WriteListEnd() { }
        public abstract void WriteSetBegin(TSet set);
        public virtual void WriteSetEnd() { }
        public abstract void WriteBool(bool b);
        public abstract void WriteByte(sbyte b);
        public abstract void WriteI16(short i16);
        public abstract void WriteI32(int i32);
        public abstract void WriteI64(long i64);
        public abstract void WriteDouble(double d);
        public virtual void WriteString(string s) => WriteBinary(Encoding.UTF8.GetBytes(s));
        public abstract void WriteBinary(byte[] b);

        public abstract TMessage ReadMessageBegin();
        public virtual void ReadMessageEnd() { }
        public virtual TStruct ReadStructBegin() => new TStruct("");
        public virtual void ReadStructEnd() { }
        public abstract TField ReadFieldBegin();
        public virtual void ReadFieldEnd() { }
        public abstract TMap ReadMapBegin();
        public virtual void ReadMapEnd() { }
        public abstract TList ReadListBegin();
        public virtual void ReadListEnd() { }
        public abstract TSet ReadSetBegin();
        public virtual void ReadSetEnd() { }
        public abstract bool ReadBool();
        public abstract sbyte ReadByte();
        public abstract short ReadI16();
        public abstract int ReadI32();
        public abstract long ReadI64();
        public abstract double ReadDouble();
        public virtual string ReadString() => Encoding.UTF8.GetString(ReadBinary());
        public abstract byte[] ReadBinary();

        protected static int CheckSize(int size)
        {
            if (size < 0) throw new TProtocolException(TProtocolException.NEGATIVE_SIZE, "Negative length: " + size);
            return size;
        }

        protected byte[] ReadBytes(int size)
        {
            var buf = new byte[CheckSize(size)];
            trans.ReadAll(buf, 0, size);
            return buf;
        }
    }

    public static class TProtocolUtil
    {
        /// <summary>Reads and drops one value of the given type (an unknown field or an unknown call's arguments).</summary>
        public static void Skip(TProtocol prot, TType type)
        {
            // Nesting depth is not counted here, so a deeply nested value recurses without bound.
            // The library's Skip raises the protocol's recursion depth on entry and throws a
            // DEPTH_LIMIT protocol exception once its limit is passed.
            switch (type)
            {
                case TType.Bool: prot.ReadBool(); break;
                case TType.Byte: prot.ReadByte(); break;
                case TType.I16: prot.ReadI16(); break;
                case TType.I32: prot.ReadI32(); break;
                case TType.I64: prot.ReadI64(); break;
                case TType.Double: prot.ReadDouble(); break;
                case TType.String: prot.ReadBinary(); break;
                case TType.Struct:
                    prot.ReadStructBegin();
                    for (var f = prot.ReadFieldBegin(); f.Type != TType.Stop; f = prot.ReadFieldBegin())
                    {
                        Skip(prot, f.Type);
                        prot.ReadFieldEnd();
                    }
                    prot.ReadStructEnd();
                    break;
                case TType.Map:
                    var map = prot.ReadMapBegin();
                    for (int i = 0; i < map.Count; i++) { Skip(prot, map.KeyType); Skip(prot, map.ValueType); }
                    prot.ReadMapEnd();
                    break;
                case TType.Set:
                    var set = prot.ReadSetBegin();
                    for (int i = 0; i < set.Count; i++) Skip(prot, set.ElementType);
                    prot.ReadSetEnd();
                    break;
                case TType.List:
                    var list = prot.ReadListBegin();
                    for (int i = 0; i < list.Count; i++) Skip(prot, list.ElementType);
                    prot.ReadListEnd();
                    break;
                default:
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "Unknown type " + type);
            }
        }
    }

    /// <summary>
    /// Binary protocol: big-endian fixed-size integers, doubles as their 64 bits, strings and binaries as an i32 length
    /// and the bytes, fields as type byte + i16 id, containers as element type byte(s) + i32 count. A strict message
    /// header is i32 (0x80010000 | type), name, i32 seqid; the old header is name, type byte, i32 seqid.
    /// </summary>
    public class TBinaryProtocol : TProtocol
    {
        private const uint Version1 = 0x80010000, VersionMask = 0xffff0000;
        protected bool strictRead, strictWrite;
        private readonly byte[] buf = new byte[8];

        public class Factory : TProtocolFactory
        {
            private readonly bool strictRead, strictWrite;
            public Factory() : this(false, true) { }
            public Factory(bool strictRead, bool strictWrite) { this.strictRead = strictRead; this.strictWrite = strictWrite; }
            public TProtocol GetProtocol(TTransport trans) => new TBinaryProtocol(trans, strictRead, strictWrite);
        }

        public TBinaryProtocol(TTransport trans) : this(trans, false, true) { }
        public TBinaryProtocol(TTransport trans, bool strictRead, bool strictWrite) : base(trans)
        {
            this.strictRead = strictRead;
            this.strictWrite = strictWrite;
        }

        public override void WriteMessageBegin(TMessage message)
        {
            if (strictWrite)
            {
                WriteI32((int)(Version1 | (uint)message.Type));
                WriteString(message.Name);
            }
            else
            {
                WriteString(message.Name);
                WriteByte((sbyte)message.Type);
            }
            WriteI32(message.SeqID);
        }

        public override void WriteFieldBegin(TField field) { WriteByte((sbyte)field.Type); WriteI16(field.ID); }
        public override void WriteFieldStop() => WriteByte((sbyte)TType.Stop);
        public override void WriteMapBegin(TMap map) { WriteByte((sbyte)map.KeyType); WriteByte((sbyte)map.ValueType); WriteI32(map.Count); }
        public override void WriteListBegin(TList list) { WriteByte((sbyte)list.ElementType); WriteI32(list.Count); }
        public override void WriteSetBegin(TSet set) { WriteByte((sbyte)set.ElementType); WriteI32(set.Count); }
        public override void WriteBool(bool b) => WriteByte(b ? (sbyte)1 : (sbyte)0);
        public override void WriteByte(sbyte b) { buf[0] = (byte)b; trans.Write(buf, 0, 1); }
        public override void WriteI16(short i16) => WriteBigEndian(i16, 2);
        public override void WriteI32(int i32) => WriteBigEndian(i32, 4);
        public override void WriteI64(long i64) => WriteBigEndian(i64, 8);
        public override void WriteDouble(double d) => WriteI64(BitConverter.DoubleToInt64Bits(d));
        public override void WriteBinary(byte[] b) { WriteI32(b.Length); trans.Write(b, 0, b.Length); }

        private void WriteBigEndian(long value, int size)
        {
            for (int i = 0; i < size; i++) buf[i] = (byte)(value >> (8 * (size - 1 - i)));
            trans.Write(buf, 0, size);
        }

        public override TMessage ReadMessageBegin()
        {
            int size = ReadI32();
            if (size < 0)
            {
                if (((uint)size & VersionMask) != Version1)
                    throw new TProtocolException(TProtocolException.BAD_VERSION, "Bad version in ReadMessageBegin: " + size);
                return new TMessage(ReadString(), (TMessageType)(size & 0xff), ReadI32());
            }
            if (strictRead)
                throw new TProtocolException(TProtocolException.BAD_VERSION, "Missing version in ReadMessageBegin, old client?");
            return new TMessage(Encoding.UTF8.GetString(ReadBytes(size)), (TMessageType)ReadByte(), ReadI32());
        }

        public override TField ReadFieldBegin()
        {
            var type = (TType)ReadByte();
            return new TField("", type, type == TType.Stop ? (short)0 : ReadI16());
        }

        public override TMap ReadMapBegin() => new TMap((TType)ReadByte(), (TType)ReadByte(), CheckSize(ReadI32()));
        public override TList ReadListBegin() => new TList((TType)ReadByte(), CheckSize(ReadI32()));
        public override TSet ReadSetBegin() => new TSet((TType)ReadByte(), CheckSize(ReadI32()));
        public override bool ReadBool() => ReadByte() == 1;
        public override sbyte ReadByte() { trans.ReadAll(buf, 0, 1); return (sbyte)buf[0]; }
        public override short ReadI16() => (short)ReadBigEndian(2);
        public override int ReadI32() => (int)ReadBigEndian(4);
        public override long ReadI64() => ReadBigEndian(8);
        public override double ReadDouble() => BitConverter.Int64BitsToDouble(ReadI64());
        public override byte[] ReadBinary() => ReadBytes(ReadI32());

        private long ReadBigEndian(int size)
        {
            trans.ReadAll(buf, 0, size);
            long value = 0;
            for (int i = 0; i < size; i++) value = (value << 8) | buf[i];
            return value;
        }
    }

    /// <summary>
    /// Compact protocol: zigzag varints for i16/i32/i64, little-endian doubles, varint lengths; a field header is one
    /// byte (id delta &lt;&lt; 4 | compact type) or the type byte followed by the zigzag id; a bool field carries its value
    /// in the header's type (1 true, 2 false). Message header: 0x82, (type &lt;&lt; 5 | version 1), varint seqid, name.
    /// </summary>
    public class TCompactProtocol : TProtocol
    {
        private const byte ProtocolId = 0x82, Version = 1;
        // Compact type codes by TType and back.
        private static readonly byte[] compactTypes = new byte[16];
        private static readonly TType[] ttypes = { TType.Stop, TType.Bool, TType.Bool, TType.Byte, TType.I16, TType.I32, TType.I64, TType.Double, TType.String, TType.List, TType.Set, TType.Map, TType.Struct };

        private readonly Stack<short> lastFields = new Stack<short>();
        private short lastFieldId;
        private TField? boolField;
        private bool? boolValue;
        private readonly byte[] buf = new byte[10];

        static TCompactProtocol()
        {
            for (int i = ttypes.Length - 1; i > 0; i--) compactTypes[(int)ttypes[i]] = (byte)i;
        }

        public class Factory : TProtocolFactory
        {
            public TProtocol GetProtocol(TTransport trans) => new TCompactProtocol(trans);
        }

        public TCompactProtocol(TTransport trans) : base(trans) { }

        private static byte CompactType(TType type) => compactTypes[(int)type];

        private static TType ToTType(int compactType)
        {
            if (compactType >= ttypes.Length) throw new TProtocolException(TProtocolException.INVALID_DATA, "Unknown compact type " + compactType);
            return ttypes[compactType];
        }

        public override void WriteMessageBegin(TMessage message)
        {
            WriteRaw(ProtocolId);
            WriteRaw((byte)(Version | ((int)message.Type << 5)));
            WriteVarint((uint)message.SeqID);
            WriteString(message.Name);
        }

        public override void WriteStructBegin(TStruct struc) { lastFields.Push(lastFieldId); lastFieldId = 0; }
        public override void WriteStructEnd() => lastFieldId = lastFields.Pop();

        public override void WriteFieldBegin(TField field)
        {
            if (field.Type == TType.Bool) boolField = field;
            else WriteFieldHeader(field, CompactType(field.Type));
        }

        private void WriteFieldHeader(TField field, byte compactType)
        {
            if (field.ID > lastFieldId && field.ID - lastFieldId <= 15) WriteRaw((byte)(((field.ID - lastFieldId) << 4) | compactType));
            else { WriteRaw(compactType); WriteI16(field.ID); }
            lastFieldId = field.ID;
        }

        public override void WriteFieldStop() => WriteRaw(0);

        public override void WriteMapBegin(TMap map)
        {
            if (map.Count == 0) { WriteRaw(0); return; }
            WriteVarint((uint)map.Count);
            WriteRaw((byte)((CompactType(map.KeyType) << 4) | CompactType(map.ValueType)));
        }

        public override void WriteListBegin(TList list) => WriteCollectionBegin(list.ElementType, list.Count);
        public override void WriteSetBegin(TSet set) => WriteCollectionBegin(set.ElementType, set.Count);

        private void WriteCollectionBegin(TType elementType, int count)
        {
            if (count <= 14) WriteRaw((byte)((count << 4) | CompactType(elementType)));
            else { WriteRaw((byte)(0xf0 | CompactType(elementType))); WriteVarint((uint)count); }
        }

        public override void WriteBool(bool b)
        {
            if (boolField.HasValue) { WriteFieldHeader(boolField.Value, b ? (byte)1 : (byte)2); boolField = null; }
            else WriteRaw(b ? (byte)1 : (byte)2);
        }

        public override void WriteByte(sbyte b) => WriteRaw((byte)b);
        public override void WriteI16(short i16) => WriteVarint((ulong)((i16 << 1) ^ (i16 >> 31)));
        public override void WriteI32(int i32) => WriteVarint((uint)((i32 << 1) ^ (i32 >> 31)));
        public override void WriteI64(long i64) => WriteVarint((ulong)((i64 << 1) ^ (i64 >> 63)));

        public override void WriteDouble(double d)
        {
            long bits = BitConverter.DoubleToInt64Bits(d);
            for (int i = 0; i < 8; i++) buf[i] = (byte)(bits >> (8 * i));
            trans.Write(buf, 0, 8);
        }

        public override void WriteBinary(byte[] b) { WriteVarint((uint)b.Length); trans.Write(b, 0, b.Length); }

        private void WriteRaw(byte b) { buf[0] = b; trans.Write(buf, 0, 1); }

        private void WriteVarint(ulong n)
        {
            int i = 0;
            for (; n >= 0x80; n >>= 7) buf[i++] = (byte)(n | 0x80);
            buf[i++] = (byte)n;
            trans.Write(buf, 0, i);
        }

        public override TMessage ReadMessageBegin()
        {
            if (ReadRaw() != ProtocolId) throw new TProtocolException(TProtocolException.BAD_VERSION, "Expected compact protocol id");
            byte versionAndType = ReadRaw();
            if ((versionAndType & 0x1f) != Version) throw new TProtocolException(TProtocolException.BAD_VERSION, "Expected compact protocol version 1");
            int seqid = (int)ReadVarint();
            return new TMessage(ReadString(), (TMessageType)((versionAndType >> 5) & 0x07), seqid);
        }

        public override TStruct ReadStructBegin() { lastFields.Push(lastFieldId); lastFieldId = 0; return new TStruct(""); }
        public override void ReadStructEnd() => lastFieldId = lastFields.Pop();

        public override TField ReadFieldBegin()
        {
            byte header = ReadRaw();
            if (header == 0) return new TField("", TType.Stop, 0);
            int delta = header >> 4, compactType = header & 0x0f;
            short id = delta == 0 ? ReadI16() : (short)(lastFieldId + delta);
            if (compactType == 1 || compactType == 2) boolValue = compactType == 1;
            lastFieldId = id;
            return new TField("", ToTType(compactType), id);
        }

        public override TMap ReadMapBegin()
        {
            int count = CheckSize((int)ReadVarint());
            byte types = count == 0 ? (byte)0 : ReadRaw();
            return new TMap(ToTType(types >> 4), ToTType(types & 0x0f), count);
        }

        public override TList ReadListBegin() { ReadCollectionBegin(out var type, out var count); return new TList(type, count); }
        public override TSet ReadSetBegin() { ReadCollectionBegin(out var type, out var count); return new TSet(type, count); }

        private void ReadCollectionBegin(out TType elementType, out int count)
        {
            byte header = ReadRaw();
            count = header >> 4;
            if (count == 15) count = CheckSize((int)ReadVarint());
            elementType = ToTType(header & 0x0f);
        }

        public override bool ReadBool()
        {
            if (boolValue.HasValue) { bool b = boolValue.Value; boolValue = null; return b; }
            return ReadRaw() == 1;
        }

        public override sbyte ReadByte() => (sbyte)ReadRaw();
        public override short ReadI16() => (short)ReadI32();
        public override int ReadI32() { uint n = (uint)ReadVarint(); return (int)(n >> 1) ^ -(int)(n & 1); }
        public override long ReadI64() { ulong n = ReadVarint(); return (long)(n >> 1) ^ -(long)(n & 1); }

        public override double ReadDouble()
        {
            trans.ReadAll(buf, 0, 8);
            long bits = 0;
            for (int i = 7; i >= 0; i--) bits = (bits << 8) | buf[i];
            return BitConverter.Int64BitsToDouble(bits);
        }

        public override byte[] ReadBinary() => ReadBytes((int)ReadVarint());

        private byte ReadRaw() { trans.ReadAll(buf, 0, 1); return buf[0]; }

        private ulong ReadVarint()
        {
            ulong result = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadRaw();
                result |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return result;
                if (shift > 63) throw new TProtocolException(TProtocolException.INVALID_DATA, "Varint too long");
            }
        }
    }
}
