// Shared by the hand-written Thrift contracts: structs and exceptions read and write their [ThriftField] properties
// (the Thrift type follows from the property's CLR type), and a service's Client and Processor turn the Iface
// methods into Thrift calls: arguments are fields 1..n of "<method>_args", the result is field 0 of
// "<method>_result" and the exceptions a method declares with [Throws] are its fields 1..m, as the IDL numbers them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Thrift;
using Thrift.Protocol;

namespace Prism.ETL.Shared
{
    /// <summary>
    /// Marks a public property as a Thrift field with the given id. FieldsOf collects only the
    /// properties that carry this attribute, and the property's CLR type decides the wire type
    /// through TypeOf.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class ThriftFieldAttribute : Attribute
    {
        public ThriftFieldAttribute(short id) { Id = id; }
        public short Id { get; }
    }

    /// <summary>The declared exceptions of a service method, in the order of their field ids.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ThrowsAttribute : Attribute
    {
        /// <summary>
        /// The position in Types is the field id minus one in the method's result struct. Call and
        /// Process both index this array that way, so the order must match the IDL numbering.
        /// </summary>
        public ThrowsAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    /// <summary>Base of the contract structs.</summary>
    [Serializable]
    public abstract class ThriftStruct : TBase
    {
        /// <summary>
        /// Reading fills only the fields that arrive with a known id and a matching type.
        /// Properties whose field is absent or skipped keep the values they already had.
        /// </summary>
        public void Read(TProtocol iprot) => ThriftCodec.ReadStruct(iprot, this);
        public void Write(TProtocol oprot) => ThriftCodec.WriteStruct(oprot, this);
    }

    /// <summary>Base of the contract exceptions; their fields also cross AppDomains.</summary>
    [Serializable]
    public abstract class ThriftException : TException, TBase
    {
        protected ThriftException() { }
        protected ThriftException(string message) : base(message) { }

        /// <summary>
        /// Rebuilds each Thrift field from the entry that GetObjectData stored under the property's
        /// name. The field values then survive crossing an AppDomain along with the exception's
        /// base data.
        /// </summary>
        protected ThriftException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            foreach (var f in ThriftCodec.FieldsOf(GetType())) f.Property.SetValue(this, info.GetValue(f.Property.Name, f.Property.PropertyType));
        }

        /// <summary>
        /// Adds one entry per [ThriftField] property, keyed by property name and typed by the
        /// property type, after the base exception data. The deserializing constructor above reads
        /// these entries back.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            foreach (var f in ThriftCodec.FieldsOf(GetType())) info.AddValue(f.Property.Name, f.Property.GetValue(this), f.Property.PropertyType);
        }

        public void Read(TProtocol iprot) => ThriftCodec.ReadStruct(iprot, this);
        public void Write(TProtocol oprot) => ThriftCodec.WriteStruct(oprot, this);
    }

    /// <summary>Base of a service's Client: calls go out on the output protocol, replies come in on the input one.</summary>
    public abstract class ThriftClient : IDisposable
    {
        private readonly ThriftService service;
        /// <summary>
        /// The sequence number of the last call this client sent. ThriftService.Call increments it
        /// through a ref parameter, so the first call goes out with 1.
        /// </summary>
        private int seqid;

        protected ThriftClient(TProtocol iprot, TProtocol oprot, Type iface)
        {
            InputProtocol = iprot;
            OutputProtocol = oprot;
            service = ThriftService.Of(iface);
        }

        public TProtocol InputProtocol { get; }
        public TProtocol OutputProtocol { get; }
        /// <summary>
        /// Both transports are closed, even if they are the same object. A protocol without a
        /// transport is passed over by the null-conditional call.
        /// </summary>
        public void Dispose() { InputProtocol.Transport?.Close(); OutputProtocol.Transport?.Close(); }
        /// <summary>
        /// The arguments must be given in the Iface method's parameter order, because position i is
        /// sent as field i+1.
        /// </summary>
        protected object Call(string name, params object[] args) => service.Call(InputProtocol, OutputProtocol, ref seqid, name, args);
    }

    /// <summary>Base of a service's Processor: runs each call on the handler.</summary>
    public abstract class ThriftProcessor : TProcessor
    {
        private readonly object handler;
        private readonly ThriftService service;

        /// <summary>
        /// The handler is only ever invoked through reflection with the iface's MethodInfo objects.
        /// It must therefore be an instance of a type implementing iface.
        /// </summary>
        protected ThriftProcessor(object handler, Type iface) { this.handler = handler; service = ThriftService.Of(iface); }

        public bool Process(TProtocol iprot, TProtocol oprot) => service.Process(handler, iprot, oprot);
    }

    internal static class ThriftCodec
    {
        /// <summary>
        /// One [ThriftField] property of a contract type, with its id and its CLR type copied out
        /// of the PropertyInfo.
        /// </summary>
        internal sealed class Field
        {
            public short Id;
            public PropertyInfo Property;
            public Type Type;
        }

        /// <summary>
        /// A cache of each contract type's fields, built on first use, so reflection runs once per
        /// type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Field[]> fields = new ConcurrentDictionary<Type, Field[]>();

        /// <summary>
        /// Collects the public properties that carry [ThriftField] and sorts them by id. Writes
        /// therefore go out in ascending id order, whatever order the properties are declared in.
        /// </summary>
        public static Field[] FieldsOf(Type type) => fields.GetOrAdd(type, t => t.GetProperties()
            .Select(p => new { p, a = p.GetCustomAttribute<ThriftFieldAttribute>() })
            .Where(x => x.a != null)
            .Select(x => new Field { Id = x.a.Id, Property = x.p, Type = x.p.PropertyType })
            .OrderBy(f => f.Id).ToArray());

        public static void WriteStruct(TProtocol oprot, object value) =>
            WriteFields(oprot, value.GetType().Name, FieldsOf(value.GetType()).Select(f => (f.Id, f.Type, f.Property.GetValue(value))));

        public static void ReadStruct(TProtocol iprot, object target)
        {
            var all = FieldsOf(target.GetType());
            // The lookup returns null for an id the type lacks, which makes ReadFields skip that
            // field. Every key it returns therefore has a matching property for First to find.
            foreach (var pair in ReadFields(iprot, id => all.FirstOrDefault(f => f.Id == id)?.Type))
                all.First(f => f.Id == pair.Key).Property.SetValue(target, pair.Value);
        }

        /// <summary>Writes a struct of the given fields; null values are left out.</summary>
        public static void WriteFields(TProtocol oprot, string name, IEnumerable<(short id, Type type, object value)> values)
        {
            oprot.WriteStructBegin(new TStruct(name));
            foreach (var (id, type, value) in values)
            {
                // Only null skips a field. A non-nullable value such as an int 0 or false is
                // always written, whereas an int? holding null is left out.
                if (value == null) continue;
                oprot.WriteFieldBegin(new TField(name, TypeOf(type), id));
                WriteValue(oprot, type, value);
                oprot.WriteFieldEnd();
            }
            // The stop marker ends the field list; ReadFields loops until it sees this marker.
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }

        /// <summary>Reads a struct; fields of unknown id or of another type than expected are skipped.</summary>
        public static Dictionary<short, object> ReadFields(TProtocol iprot, Func<short, Type> typeOf)
        {
            var values = new Dictionary<short, object>();
            iprot.ReadStructBegin();
            // Fields come in any order until the stop marker. If an id repeats, the last value
            // read replaces the earlier one.
            for (var field = iprot.ReadFieldBegin(); field.Type != TType.Stop; field = iprot.ReadFieldBegin())
            {
                var type = typeOf(field.ID);
                // A field is kept only when the expected CLR type maps to the same wire type that
                // was sent. For example, an I64 arriving where an int property expects I32 is
                // skipped, not converted.
                if (type != null && TypeOf(type) == field.Type) values[field.ID] = ReadValue(iprot, type);
                else TProtocolUtil.Skip(iprot, field.Type);
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
            return values;
        }

        /// <summary>
        /// Returns the type itself when it is a constructed form of the given generic definition,
        /// and null otherwise. Interfaces it merely implements do not count.
        /// </summary>
        private static Type Generic(Type type, Type definition) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == definition ? type : null;

        public static TType TypeOf(Type type)
        {
            // Unwrapping Nullable<T> makes int? map like int. The null case is handled by the
            // writer, which leaves the field out.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return TType.Bool;
            if (type == typeof(sbyte)) return TType.Byte;
            if (type == typeof(short)) return TType.I16;
            // An enum of any underlying type is sent as I32. WriteValue converts it with
            // Convert.ToInt32, and ReadValue turns the integer back with Enum.ToObject.
            if (type == typeof(int) || type.IsEnum) return TType.I32;
            if (type == typeof(long)) return TType.I64;
            if (type == typeof(double)) return TType.Double;
            // byte[] and string share the String wire type and differ only in the read and write
            // calls. Unsigned byte and types such as float, uint or decimal reach the throw below.
            if (type == typeof(string) || type == typeof(byte[])) return TType.String;
            if (Generic(type, typeof(List<>)) != null) return TType.List;
            if (Generic(type, typeof(HashSet<>)) != null) return TType.Set;
            // Only Dictionary<,> and IDictionary<,> as declared types map to Map. Any other
            // dictionary class, or a class derived from these, falls through.
            if (Generic(type, typeof(Dictionary<,>)) != null || Generic(type, typeof(IDictionary<,>)) != null) return TType.Map;
            // Any TBase counts as a struct, including ThriftStruct and ThriftException subclasses,
            // which are read and written through their own Read and Write.
            if (typeof(TBase).IsAssignableFrom(type)) return TType.Struct;
            throw new NotSupportedException("No Thrift type for " + type);
        }

        private static void WriteValue(TProtocol oprot, Type type, object value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Collections need their element types. For example, Dictionary<string, List<int>>
            // gives args string and List<int>, and WriteValue recurses on each one.
            var args = type.IsGenericType ? type.GetGenericArguments() : null;
            switch (TypeOf(type))
            {
                case TType.Bool: oprot.WriteBool((bool)value); break;
                case TType.Byte: oprot.WriteByte((sbyte)value); break;
                case TType.I16: oprot.WriteI16((short)value); break;
                case TType.I32: oprot.WriteI32(Convert.ToInt32(value)); break;
                case TType.I64: oprot.WriteI64((long)value); break;
                case TType.Double: oprot.WriteDouble((double)value); break;
                case TType.String:
                    if (value is byte[] bytes) oprot.WriteBinary(bytes);
                    else oprot.WriteString((string)value);
                    break;
                case TType.List:
                    var list = (IList)value;
                    oprot.WriteListBegin(new TList(TypeOf(args[0]), list.Count));
                    foreach (var item in list) WriteValue(oprot, args[0], item);
                    oprot.WriteListEnd();
                    break;
                case TType.Set:
                    // HashSet<T> offers no non-generic Count, so the set is copied into a list
                    // first to learn the size that the set header needs.
                    var set = ((IEnumerable)value).Cast<object>().ToList();
                    oprot.WriteSetBegin(new TSet(TypeOf(args[0]), set.Count));
                    foreach (var item in set) WriteValue(oprot, args[0], item);
                    oprot.WriteSetEnd();
                    break;
                case TType.Map:
                    var map = (IDictionary)value;
                    oprot.WriteMapBegin(new TMap(TypeOf(args[0]), TypeOf(args[1]), map.Count));
                    foreach (DictionaryEntry entry in map) { WriteValue(oprot, args[0], entry.Key); WriteValue(oprot, args[1], entry.Value); }
                    oprot.WriteMapEnd();
                    break;
                // Struct is the only other wire type TypeOf returns for a type it accepts, so this
                // writes a nested struct.
                default: ((TBase)value).Write(oprot); break;
            }
        }

        private static object ReadValue(TProtocol iprot, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            var args = type.IsGenericType ? type.GetGenericArguments() : null;
            switch (TypeOf(type))
            {
                case TType.Bool: return iprot.ReadBool();
                case TType.Byte: return iprot.ReadByte();
                case TType.I16: return iprot.ReadI16();
                // Without this conversion an enum property would receive a boxed int, and
                // PropertyInfo.SetValue would reject it.
                case TType.I32: return type.IsEnum ? Enum.ToObject(type, iprot.ReadI32()) : iprot.ReadI32();
                case TType.I64: return iprot.ReadI64();
                case TType.Double: return iprot.ReadDouble();
                case TType.String: return type == typeof(byte[]) ? (object)iprot.ReadBinary() : iprot.ReadString();
                case TType.List:
                    // The declared list type is instantiated as it is, so it must have a public
                    // parameterless constructor.
                    var list = (IList)Activator.CreateInstance(type);
                    var tlist = iprot.ReadListBegin();
                    for (int i = 0; i < tlist.Count; i++) list.Add(ReadValue(iprot, args[0]));
                    iprot.ReadListEnd();
                    return list;
                case TType.Set:
                    var set = Activator.CreateInstance(type);
                    // Add is called through reflection because HashSet<T> has no non-generic
                    // collection interface to cast to. An element already present is dropped, so a
                    // wire set holding a value twice yields one member.
                    var add = type.GetMethod("Add");
                    var tset = iprot.ReadSetBegin();
                    for (int i = 0; i < tset.Count; i++) add.Invoke(set, new[] { ReadValue(iprot, args[0]) });
                    iprot.ReadSetEnd();
                    return set;
                case TType.Map:
                    // An interface type cannot be instantiated, so a declared IDictionary<K,V> is
                    // read into a new Dictionary<K,V>. A key repeated on the wire keeps its last
                    // value.
                    var map = (IDictionary)Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type);
                    var tmap = iprot.ReadMapBegin();
                    for (int i = 0; i < tmap.Count; i++) { var key = ReadValue(iprot, args[0]); map[key] = ReadValue(iprot, args[1]); }
                    iprot.ReadMapEnd();
                    return map;
                default:
                    // Nested structs are created with their parameterless constructor and then
                    // fill themselves through TBase.Read.
                    var value = (TBase)Activator.CreateInstance(type);
                    value.Read(iprot);
                    return value;
            }
        }
    }

    /// <summary>The calls of one service, taken from its Iface.</summary>
    internal sealed class ThriftService
    {
        /// <summary>
        /// One ThriftService per Iface type is shared by every client and processor built for it.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ThriftService> services = new ConcurrentDictionary<Type, ThriftService>();
        private readonly Dictionary<string, MethodInfo> methods;

        /// <summary>
        /// The calls are keyed by name only. Two Iface methods with the same name make ToDictionary
        /// throw here, so overloads cannot be used.
        /// </summary>
        private ThriftService(Type iface) { methods = iface.GetMethods().ToDictionary(m => m.Name); }

        public static ThriftService Of(Type iface) => services.GetOrAdd(iface, t => new ThriftService(t));

        private static Type[] Throws(MethodInfo method) => method.GetCustomAttribute<ThrowsAttribute>()?.Types ?? Type.EmptyTypes;

        /// <summary>Client side: sends the call and returns its result or throws what the server sent.</summary>
        public object Call(TProtocol iprot, TProtocol oprot, ref int seqid, string name, params object[] args)
        {
            // A name missing from the Iface throws KeyNotFoundException before anything is
            // written.
            var method = methods[name];
            var parameters = method.GetParameters();
            oprot.WriteMessageBegin(new TMessage(name, TMessageType.Call, ++seqid));
            ThriftCodec.WriteFields(oprot, name + "_args", parameters.Select((p, i) => ((short)(i + 1), p.ParameterType, args[i])));
            oprot.WriteMessageEnd();
            // The call is flushed before reading so that the request reaches the server before the
            // client blocks on the reply.
            oprot.Transport.Flush();

            var message = iprot.ReadMessageBegin();
            // An Exception message carries a TApplicationException in place of the result struct.
            // It is read in full, so the protocol stays aligned, and then thrown.
            if (message.Type == TMessageType.Exception)
            {
                var error = TApplicationException.Read(iprot);
                iprot.ReadMessageEnd();
                throw error;
            }
            var throws = Throws(method);
            var result = method.ReturnType == typeof(void) ? null : method.ReturnType;
            // Field ids map to the method's declared types. For example, with int Get() and
            // [Throws(typeof(A), typeof(B))], id 0 reads an int, 1 reads A, 2 reads B, and id 3 or
            // an id of a wrong type is skipped.
            var values = ThriftCodec.ReadFields(iprot, id => id == 0 ? result : id > 0 && id <= throws.Length ? throws[id - 1] : null);
            iprot.ReadMessageEnd();
            // Any declared exception field that arrives is thrown before the result is looked at.
            // Every value with a positive key is an instance of one of the Throws types, so the
            // cast holds.
            foreach (var pair in values.Where(v => v.Key > 0)) throw (Exception)pair.Value;
            // A void method returns null whether or not field 0 came.
            if (result == null) return null;
            if (values.TryGetValue(0, out var success)) return success;
            // This is reached when a non-void call gets neither a result nor a declared exception,
            // which includes a handler that returned null, because WriteFields leaves a null
            // result out.
            throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, name + " failed: unknown result");
        }

        /// <summary>Server side: reads one call, runs it on the handler and writes the reply.</summary>
        public bool Process(object handler, TProtocol iprot, TProtocol oprot)
        {
            var message = iprot.ReadMessageBegin();
            if (!methods.TryGetValue(message.Name, out var method))
            {
                // The unread arguments struct is skipped so that the input stream stays positioned
                // at the end of this message.
                TProtocolUtil.Skip(iprot, TType.Struct);
                iprot.ReadMessageEnd();
                Reply(oprot, message, TMessageType.Exception,
                    new TApplicationException(TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '" + message.Name + "'").Write);
                return true;
            }
            var parameters = method.GetParameters();
            var values = ThriftCodec.ReadFields(iprot, id => id > 0 && id <= parameters.Length ? parameters[id - 1].ParameterType : null);
            iprot.ReadMessageEnd();
            // Parameters whose field was not received get the type's default. For example, a
            // missing int arrives as 0 and a missing string as null.
            var args = parameters.Select((p, i) => values.TryGetValue((short)(i + 1), out var v) ? v
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();

            var fields = new List<(short, Type, object)>();
            try
            {
                // MethodInfo.Invoke wraps whatever the handler throws in
                // TargetInvocationException, which is why the catch below unwraps InnerException.
                var result = method.Invoke(handler, args);
                if (method.ReturnType != typeof(void)) fields.Add((0, method.ReturnType, result));
            }
            catch (TargetInvocationException invocation)
            {
                var ex = invocation.InnerException;
                var throws = Throws(method);
                // The first [Throws] type the exception is an instance of wins. If a base class is
                // listed before a derived one, the derived exceptions are sent under the base
                // class's id.
                int index = Array.FindIndex(throws, t => t.IsInstanceOfType(ex));
                if (index < 0)
                {
                    // An exception the method does not declare reaches the client only as an
                    // InternalError carrying its message. The Call side throws it from the
                    // Exception branch.
                    Reply(oprot, message, TMessageType.Exception,
                        new TApplicationException(TApplicationException.ExceptionType.InternalError, ex.Message).Write);
                    return true;
                }
                fields.Add(((short)(index + 1), throws[index], ex));
            }
            // The reply carries field 0 with the result, a single declared exception field, or no
            // field at all for a void method that succeeded.
            Reply(oprot, message, TMessageType.Reply, o => ThriftCodec.WriteFields(o, message.Name + "_result", fields));
            return true;
        }

        private static void Reply(TProtocol oprot, TMessage call, TMessageType type, Action<TProtocol> write)
        {
            // The reply reuses the call's name and sequence id, which lets the client pair the
            // reply with its request.
            oprot.WriteMessageBegin(new TMessage(call.Name, type, call.SeqID));
            write(oprot);
            oprot.WriteMessageEnd();
            oprot.Transport.Flush();
        }
    }
}
