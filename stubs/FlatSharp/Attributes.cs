// Stand-in for the FlatSharp runtime (not served here): the attributes the IxreZa tables carry.
namespace FlatSharp.Attributes;

public enum FlatBufferMetadataKind
{
    FlatSharp,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class FlatBufferTableAttribute : Attribute
{
    public bool BuildSerializer { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class FlatBufferItemAttribute(ushort index) : Attribute
{
    public ushort Index { get; } = index;

    /// <summary>The value a field takes when the buffer omits it; absent means the type's default.</summary>
    public object? DefaultValue { get; set; }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class FlatBufferMetadataAttribute(FlatBufferMetadataKind kind, string key, string value) : Attribute
{
    public FlatBufferMetadataKind Kind { get; } = kind;
    public string Key { get; } = key;
    public string Value { get; } = value;
}
