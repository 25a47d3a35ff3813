/*
 * Overloaded Clone methods copy values, table objects and lists by their static type. Enums, byte,
 * bool, int, short and string come back unchanged because they are values or immutable. Each
 * nullable table type returns null for null, and otherwise a new instance built by that type's
 * constructor that takes an existing instance. Each list overload passes the list, together with
 * the Clone overload for its element type, to VectorCloneHelpers.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FlatSharp.Internal;

namespace FlatSharp.Compiler.Generated
{
    internal static class CloneHelpers
    {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.Eff_ActionType Clone(global::IxreZa.Eff_ActionType item)
		{
			// An enum is a value type, so returning the parameter already gives the caller an
			// independent copy.
			return item;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte Clone(byte item)
		{
			return item;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.Eff_IntensityMode Clone(global::IxreZa.Eff_IntensityMode item)
		{
			return item;
		}

		/// <summary>
		/// With NotNullIfNotNull, a caller that passes a non-null item can treat the result as
		/// non-null without an extra check.
		/// </summary>
		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.AppCustomize_Effect? Clone(global::IxreZa.AppCustomize_Effect? item)
		{
			// A null item comes straight back as null, so an absent member is returned as null and
			// no constructor is called.
			if (item == null)
			{
				return null;
			}

			// The result is a separate object built from item, so replacing members on the clone
			// leaves item's own members unchanged.
			return new global::IxreZa.AppCustomize_Effect(item);
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string? Clone(string? item)
		{
			// .NET strings are immutable, so handing back the same reference is as good as a copy.
			return item;
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.AppCustomize_Game? Clone(global::IxreZa.AppCustomize_Game? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.AppCustomize_Game(item);
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IList<global::IxreZa.AppCustomize_Effect>? Clone(IList<global::IxreZa.AppCustomize_Effect>? item)
	    {
		    // Overload resolution binds the Clone method group to the AppCustomize_Effect
		    // overload, so each element gets the null check and constructor copy above.
		    return VectorCloneHelpers.Clone<global::IxreZa.AppCustomize_Effect>(item, Clone);
	    }

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.AppInfo_EffectObject? Clone(global::IxreZa.AppInfo_EffectObject? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.AppInfo_EffectObject(item);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Clone(bool item)
		{
			return item;
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.AppInfo_Game? Clone(global::IxreZa.AppInfo_Game? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.AppInfo_Game(item);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Clone(int item)
		{
			return item;
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IList<string>? Clone(IList<string>? item)
	    {
		    // Here Clone binds to the string overload, so each element comes back as the same
		    // reference.
		    return VectorCloneHelpers.Clone<string>(item, Clone);
	    }

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IList<global::IxreZa.AppInfo_EffectObject>? Clone(IList<global::IxreZa.AppInfo_EffectObject>? item)
	    {
		    // Elements go through the AppInfo_EffectObject overload, which copies each one through
		    // its constructor.
		    return VectorCloneHelpers.Clone<global::IxreZa.AppInfo_EffectObject>(item, Clone);
	    }

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.AppInfo_Game_SdkProject? Clone(global::IxreZa.AppInfo_Game_SdkProject? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.AppInfo_Game_SdkProject(item);
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.Eff_EffectObject? Clone(global::IxreZa.Eff_EffectObject? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.Eff_EffectObject(item);
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IList<global::IxreZa.Eff_TrackObject>? Clone(IList<global::IxreZa.Eff_TrackObject>? item)
	    {
		    // Each track element goes through the Eff_TrackObject overload just below.
		    return VectorCloneHelpers.Clone<global::IxreZa.Eff_TrackObject>(item, Clone);
	    }

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static global::IxreZa.Eff_TrackObject? Clone(global::IxreZa.Eff_TrackObject? item)
		{
			if (item == null)
			{
				return null;
			}

			return new global::IxreZa.Eff_TrackObject(item);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static short Clone(short item)
		{
			return item;
		}

		[return: NotNullIfNotNull(nameof(item))]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IList<short>? Clone(IList<short>? item)
		{
			// No element cloner is passed because short is a plain value, so this calls a
			// different VectorCloneHelpers.Clone overload from the list methods above.
			return VectorCloneHelpers.Clone(item);
		}
	}
}
