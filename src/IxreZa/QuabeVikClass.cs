/*
 * Declares the FlatBuffer schema, as FlatSharp attribute classes, for three groups of records:
 * application data with its list of effect entries, effect definitions built from tracks, and user
 * customization lists. BuildSerializer = true gives each table class a generated Serializer.
 * Nested tables link through list-typed properties, so parsing a parent also yields its child
 * objects. FlatBufferItem ids fix the binary layout, and fields left at their defaults may be left
 * out when written and read back as those defaults.
 */
using FlatSharp.Attributes;

namespace IxreZa;

#region Game

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class AppInfo_Game
{
    /// <summary>
    /// Item indices are the field ids stored in the buffer, so reordering or reusing them would
    /// make existing files decode into the wrong properties; a new field has to take the next
    /// unused index.
    /// </summary>
    [FlatBufferItem(0)] public virtual string? Appid { get; set; } = null;
    [FlatBufferItem(1)] public virtual string? BuildId { get; set; } = null;
    [FlatBufferItem(2)] public virtual string? ModUrl { get; set; } = null;
    [FlatBufferItem(3)] public virtual string? ModMd5 { get; set; } = null;
    [FlatBufferItem(4)] public virtual int ModVersion { get; set; } = 0;
    [FlatBufferItem(5)] public virtual string? EffUrl { get; set; } = null;
    [FlatBufferItem(6)] public virtual int EffVersion { get; set; } = 0;
    [FlatBufferItem(7)] public virtual string? EffMd5 { get; set; } = null;
    [FlatBufferItem(8)] public virtual string? RunCmd { get; set; } = null;
    [FlatBufferItem(9)] public virtual IList<string?>? ExeFiles { get; set; } = null;
    [FlatBufferItem(10)] public virtual IList<string?>? ModFiles { get; set; } = null;
    /// <summary>
    /// A null list is written as an absent field; DataUtils.LoadAppEffectInfo swaps it for an empty
    /// list after parsing.
    /// </summary>
    [FlatBufferItem(11)] public virtual IList<AppInfo_EffectObject?>? EffObjects { get; set; } = null;
}

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class AppInfo_Game_SdkProject
{
    [FlatBufferItem(0)] public virtual string? Appid { get; set; } = null;
    [FlatBufferItem(1)] public virtual string? Uuid { get; set; } = null;
    [FlatBufferItem(2)] public virtual string? Secret { get; set; } = null;
    [FlatBufferItem(3)] public virtual IList<AppInfo_EffectObject?>? EffObjects { get; set; } = null;
}

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class AppInfo_EffectObject
{
    [FlatBufferItem(0)] public virtual string? Name { get; set; } = null;
    [FlatBufferItem(1)] public virtual string? Description { get; set; } = null;
    [FlatBufferItem(2)] public virtual string? File { get; set; } = null;
    [FlatBufferItem(3)] public virtual string? Uuid { get; set; } = null;
    /// <summary>
    /// DefaultValue = true tells the serializer that an absent field means true, so the initializer
    /// must match it; otherwise a newly built object and one read without this field would
    /// disagree.
    /// </summary>
    [FlatBufferItem(4, DefaultValue = true)] public virtual bool PublicEdit { get; set; } = true;
}



#endregion

#region Effect

/// <summary>
/// Byte-backed, so tracks store this as a single byte; existing members must keep their numeric
/// values for old buffers to stay readable.
/// </summary>
public enum Eff_ActionType : byte
{
    Shake = 0,
    Electrical = 1,
    Stop = 2,
}

public enum Eff_IntensityMode : byte
{
    Const = 0,
    Fade = 1,
    FadeInAndOut = 2,
}

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class Eff_EffectObject
{
    [FlatBufferItem(0)] public virtual string? Name { get; set; } = null;
    [FlatBufferItem(1)] public virtual string? Uuid { get; set; } = null;
    [FlatBufferItem(2)] public virtual bool Keep { get; set; } = false;
    [FlatBufferItem(3)] public virtual IList<Eff_TrackObject?>? TrackList { get; set; } = null;
}

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class Eff_TrackObject
{
    /// <summary>
    /// The defaults here are the zero values Shake and Const, which the reader also yields when the
    /// field is absent.
    /// </summary>
    [FlatBufferItem(0)] public virtual Eff_ActionType ActionType { get; set; } = Eff_ActionType.Shake;
    [FlatBufferItem(1)] public virtual Eff_IntensityMode IntensityMode { get; set; } = Eff_IntensityMode.Const;
    [FlatBufferItem(2)] public virtual bool Once { get; set; } = false;
    [FlatBufferItem(3)] public virtual string? StopName { get; set; } = null;
    [FlatBufferItem(4)] public virtual int Interval { get; set; } = 0;
    [FlatBufferItem(5)] public virtual short Priority { get; set; } = 0;
    [FlatBufferItem(6)] public virtual int StartTime { get; set; } = 0;
    [FlatBufferItem(7)] public virtual int EndTime { get; set; } = 0;
    [FlatBufferItem(8)] public virtual int StartIntensity { get; set; } = 0;
    [FlatBufferItem(9)] public virtual int EndIntensity { get; set; } = 0;
    /// <summary>
    /// A vector of 16-bit values, where null means the field is absent, as distinct from an empty
    /// list.
    /// </summary>
    [FlatBufferItem(10)] public virtual IList<short>? Index { get; set; } = null;
    [FlatBufferItem(11)] public virtual string? EditName { get; set; } = null;
}

#endregion

#region CustomizationEffect

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class AppCustomize_Effect
{
    [FlatBufferItem(0)] public virtual string? Name { get; set; } = null;
    [FlatBufferItem(1)] public virtual string? Path { get; set; } = null;
    [FlatBufferItem(2)] public virtual string? Author { get; set; } = null;
    [FlatBufferItem(3)] public virtual string? Uuid { get; set; } = null;
}

[FlatBufferTable(BuildSerializer = true)]
[FlatBufferMetadata(FlatBufferMetadataKind.FlatSharp, "fs_serializer", "0")]
public partial class AppCustomize_Game
{
    [FlatBufferItem(0)] public virtual string? Appid { get; set; } = null;
    [FlatBufferItem(1)] public virtual IList<AppCustomize_Effect?>? EffectList { get; set; } = null;
}

#endregion
