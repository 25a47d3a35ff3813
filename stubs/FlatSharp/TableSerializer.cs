// Stand-in for the FlatSharp runtime (not served here): ISerializer and a serializer driven by the
// [FlatBufferItem] indexes of a table class. It writes and reads real FlatBuffers binary (tables with
// vtables, strings, scalars, byte enums, vectors of scalars, strings and tables) through Google.FlatBuffers.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using FlatSharp.Attributes;
using Google.FlatBuffers;

namespace FlatSharp;

public interface ISerializer<T> where T : class
{
    T Parse(byte[] data);

    int GetMaxSize(T item);

    int Write(byte[] destination, T item);
}

public sealed class TableSerializer<T> : ISerializer<T> where T : class, new()
{
    public T Parse(byte[] data)
    {
        var bb = new ByteBuffer(data);
        return (T)TableCodec.ReadTable(typeof(T), bb, bb.GetInt(0));
    }

    /// <summary>
    /// Gives the exact length by serializing the whole item, unlike FlatSharp's GetMaxSize, which
    /// returns an upper bound that is usually larger than what Write uses.
    /// </summary>
    public int GetMaxSize(T item) => TableCodec.Serialize(item).Length;

    public int Write(byte[] destination, T item)
    {
        var bytes = TableCodec.Serialize(item);
        bytes.CopyTo(destination, 0);
        return bytes.Length;
    }
}

internal static class TableCodec
{
    private sealed record Field(int Slot, PropertyInfo Property, object? Default);

    private static readonly ConcurrentDictionary<Type, Field[]> Fields = new();

    private static Field[] FieldsOf(Type type) => Fields.GetOrAdd(type, t => t.GetProperties()
        .Select(p => (Property: p, Item: p.GetCustomAttribute<FlatBufferItemAttribute>()))
        .Where(x => x.Item != null)
        .Select(x => new Field(x.Item!.Index, x.Property,
            x.Item.DefaultValue ?? (x.Property.PropertyType.IsValueType ? Activator.CreateInstance(x.Property.PropertyType) : null)))
        .ToArray());

    private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum;

    private static Type? ListElement(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>) ? type.GetGenericArguments()[0] : null;

    /// <summary>
    /// Only bool, byte, short and int, and enums over them, are handled here. Any other scalar
    /// throws NotSupportedException, unlike FlatSharp, which also serializes long, float, double
    /// and the unsigned types.
    /// </summary>
    private static int ScalarSize(Type type) => Type.GetTypeCode(type) switch
    {
        TypeCode.Boolean or TypeCode.Byte => 1,
        TypeCode.Int16 => 2,
        TypeCode.Int32 => 4,
        _ => throw new NotSupportedException($"FlatBuffers scalar {type}"),
    };

    public static byte[] Serialize(object root)
    {
        var builder = new FlatBufferBuilder(256);
        builder.Finish(WriteTable(builder, root));
        return builder.SizedByteArray();
    }

    private static int WriteTable(FlatBufferBuilder b, object table)
    {
        var fields = FieldsOf(table.GetType());
        // Strings, vectors and sub-tables must be in the buffer before the table that points at them.
        var offsets = new Dictionary<int, int>();
        foreach (var f in fields)
        {
            var value = f.Property.GetValue(table);
            if (value != null && !IsScalar(f.Property.PropertyType))
                offsets[f.Slot] = WriteReference(b, f.Property.PropertyType, value);
        }

        b.StartTable(fields.Max(f => f.Slot) + 1);
        foreach (var f in fields)
        {
            if (offsets.TryGetValue(f.Slot, out var offset)) b.AddOffset(f.Slot, offset, 0);
            else if (IsScalar(f.Property.PropertyType)) AddField(b, f.Slot, f.Property.GetValue(table)!, f.Default!);
        }
        return b.EndTable();
    }

    private static int WriteReference(FlatBufferBuilder b, Type type, object value)
    {
        if (value is string s) return b.CreateString(s).Value;
        if (ListElement(type) is not { } element) return WriteTable(b, value);

        var items = ((IList)value).Cast<object?>().ToList();
        if (IsScalar(element))
        {
            b.StartVector(ScalarSize(element), items.Count, ScalarSize(element));
            for (var i = items.Count - 1; i >= 0; i--) PutScalar(b, items[i]!);
            return b.EndVector().Value;
        }

        var refs = items.Select(item => WriteReference(b, element, item ?? (element == typeof(string) ? "" : Activator.CreateInstance(element)!))).ToList();
        b.StartVector(4, refs.Count, 4);
        for (var i = refs.Count - 1; i >= 0; i--) b.AddOffset(refs[i]);
        return b.EndVector().Value;
    }

    private static void AddField(FlatBufferBuilder b, int slot, object value, object def)
    {
        switch (Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean: b.AddBool(slot, (bool)value, (bool)def); break;
            case TypeCode.Byte: b.AddByte(slot, Convert.ToByte(value), Convert.ToByte(def)); break;
            case TypeCode.Int16: b.AddShort(slot, Convert.ToInt16(value), Convert.ToInt16(def)); break;
            case TypeCode.Int32: b.AddInt(slot, Convert.ToInt32(value), Convert.ToInt32(def)); break;
            default: throw new NotSupportedException($"FlatBuffers scalar {value.GetType()}");
        }
    }

    private static void PutScalar(FlatBufferBuilder b, object value)
    {
        switch (Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean: b.AddBool((bool)value); break;
            case TypeCode.Byte: b.AddByte(Convert.ToByte(value)); break;
            case TypeCode.Int16: b.AddShort(Convert.ToInt16(value)); break;
            case TypeCode.Int32: b.AddInt(Convert.ToInt32(value)); break;
            default: throw new NotSupportedException($"FlatBuffers scalar {value.GetType()}");
        }
    }

    public static object ReadTable(Type type, ByteBuffer bb, int position)
    {
        var table = Activator.CreateInstance(type)!;
        var view = new Table(position, bb);
        foreach (var f in FieldsOf(type))
        {
            var offset = view.__offset(4 + 2 * f.Slot);
            if (offset == 0) continue; // absent: the property keeps its default
            var at = position + offset;
            var propertyType = f.Property.PropertyType;
            f.Property.SetValue(table, IsScalar(propertyType) ? ReadScalar(propertyType, bb, at) : ReadReference(propertyType, bb, at));
        }
        return table;
    }

    private static object ReadReference(Type type, ByteBuffer bb, int at)
    {
        var target = at + bb.GetInt(at);
        if (type == typeof(string)) return bb.GetStringUTF8(target + 4, bb.GetInt(target));
        if (ListElement(type) is not { } element) return ReadTable(type, bb, target);

        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))!;
        var size = IsScalar(element) ? ScalarSize(element) : 4;
        for (int i = 0, count = bb.GetInt(target); i < count; i++)
        {
            var item = target + 4 + i * size;
            list.Add(IsScalar(element) ? ReadScalar(element, bb, item) : ReadReference(element, bb, item));
        }
        return list;
    }

    private static object ReadScalar(Type type, ByteBuffer bb, int at)
    {
        object raw = Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => bb.Get(at) != 0,
            TypeCode.Byte => bb.Get(at),
            TypeCode.Int16 => bb.GetShort(at),
            TypeCode.Int32 => bb.GetInt(at),
            _ => throw new NotSupportedException($"FlatBuffers scalar {type}"),
        };
        return type.IsEnum ? Enum.ToObject(type, raw) : raw;
    }
}
