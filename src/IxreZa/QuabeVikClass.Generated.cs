// What FlatSharp's generator adds to each table: the static Serializer and the constructors that the
// clone helpers call. The copy constructors copy every field through those helpers.
using FlatSharp;
using Helpers = FlatSharp.Compiler.Generated.CloneHelpers;

namespace IxreZa;

public partial class AppInfo_Game
{
    /// <summary>
    /// One serializer per table type, created when the type is first used and shared by every
    /// caller afterwards; TableSerializer reads and writes the type as a FlatBuffers table.
    /// </summary>
    public static ISerializer<AppInfo_Game> Serializer { get; } = new TableSerializer<AppInfo_Game>();

    /// <summary>
    /// Sets no field: each property keeps its type's default until assigned.
    /// </summary>
    public AppInfo_Game()
    {
    }

    /// <summary>
    /// Assigns every table field from source; a field added to the table needs its own line here,
    /// or copies keep it at its default. A null source throws on the first read.
    /// </summary>
    public AppInfo_Game(AppInfo_Game source)
    {
        Appid = Helpers.Clone(source.Appid);
        BuildId = Helpers.Clone(source.BuildId);
        ModUrl = Helpers.Clone(source.ModUrl);
        ModMd5 = Helpers.Clone(source.ModMd5);
        ModVersion = Helpers.Clone(source.ModVersion);
        EffUrl = Helpers.Clone(source.EffUrl);
        EffVersion = Helpers.Clone(source.EffVersion);
        EffMd5 = Helpers.Clone(source.EffMd5);
        RunCmd = Helpers.Clone(source.RunCmd);
        ExeFiles = Helpers.Clone(source.ExeFiles);
        ModFiles = Helpers.Clone(source.ModFiles);
        EffObjects = Helpers.Clone(source.EffObjects);
    }
}

public partial class AppInfo_Game_SdkProject
{
    /// <summary>
    /// Separate from AppInfo_Game.Serializer even though both tables carry Appid and EffObjects;
    /// each serializer handles only its own type.
    /// </summary>
    public static ISerializer<AppInfo_Game_SdkProject> Serializer { get; } = new TableSerializer<AppInfo_Game_SdkProject>();

    public AppInfo_Game_SdkProject()
    {
    }

    /// <summary>
    /// Copies all four fields, Secret among them, so a copy carries the same Secret as its source.
    /// </summary>
    public AppInfo_Game_SdkProject(AppInfo_Game_SdkProject source)
    {
        Appid = Helpers.Clone(source.Appid);
        Uuid = Helpers.Clone(source.Uuid);
        Secret = Helpers.Clone(source.Secret);
        EffObjects = Helpers.Clone(source.EffObjects);
    }
}

public partial class AppInfo_EffectObject
{
    public static ISerializer<AppInfo_EffectObject> Serializer { get; } = new TableSerializer<AppInfo_EffectObject>();

    public AppInfo_EffectObject()
    {
    }

    /// <summary>
    /// Five fields, PublicEdit included; each assignment reads only source, so the order of the
    /// lines does not change the result.
    /// </summary>
    public AppInfo_EffectObject(AppInfo_EffectObject source)
    {
        Name = Helpers.Clone(source.Name);
        Description = Helpers.Clone(source.Description);
        File = Helpers.Clone(source.File);
        Uuid = Helpers.Clone(source.Uuid);
        PublicEdit = Helpers.Clone(source.PublicEdit);
    }
}

public partial class Eff_EffectObject
{
    public static ISerializer<Eff_EffectObject> Serializer { get; } = new TableSerializer<Eff_EffectObject>();

    public Eff_EffectObject()
    {
    }

    public Eff_EffectObject(Eff_EffectObject source)
    {
        Name = Helpers.Clone(source.Name);
        Uuid = Helpers.Clone(source.Uuid);
        Keep = Helpers.Clone(source.Keep);
        TrackList = Helpers.Clone(source.TrackList);
    }
}

public partial class Eff_TrackObject
{
    public static ISerializer<Eff_TrackObject> Serializer { get; } = new TableSerializer<Eff_TrackObject>();

    public Eff_TrackObject()
    {
    }

    /// <summary>
    /// Copies all twelve track fields, from ActionType to EditName; none is skipped or derived from
    /// another.
    /// </summary>
    public Eff_TrackObject(Eff_TrackObject source)
    {
        ActionType = Helpers.Clone(source.ActionType);
        IntensityMode = Helpers.Clone(source.IntensityMode);
        Once = Helpers.Clone(source.Once);
        StopName = Helpers.Clone(source.StopName);
        Interval = Helpers.Clone(source.Interval);
        Priority = Helpers.Clone(source.Priority);
        StartTime = Helpers.Clone(source.StartTime);
        EndTime = Helpers.Clone(source.EndTime);
        StartIntensity = Helpers.Clone(source.StartIntensity);
        EndIntensity = Helpers.Clone(source.EndIntensity);
        Index = Helpers.Clone(source.Index);
        EditName = Helpers.Clone(source.EditName);
    }
}

public partial class AppCustomize_Effect
{
    public static ISerializer<AppCustomize_Effect> Serializer { get; } = new TableSerializer<AppCustomize_Effect>();

    public AppCustomize_Effect()
    {
    }

    public AppCustomize_Effect(AppCustomize_Effect source)
    {
        Name = Helpers.Clone(source.Name);
        Path = Helpers.Clone(source.Path);
        Author = Helpers.Clone(source.Author);
        Uuid = Helpers.Clone(source.Uuid);
    }
}

public partial class AppCustomize_Game
{
    /// <summary>
    /// Like the other tables, this serializer exists once per type for the life of the process.
    /// </summary>
    public static ISerializer<AppCustomize_Game> Serializer { get; } = new TableSerializer<AppCustomize_Game>();

    public AppCustomize_Game()
    {
    }

    /// <summary>
    /// Two fields only: the app id and its EffectList.
    /// </summary>
    public AppCustomize_Game(AppCustomize_Game source)
    {
        Appid = Helpers.Clone(source.Appid);
        EffectList = Helpers.Clone(source.EffectList);
    }
}
