// Stand-in for the FlatSharp runtime (not served here): the list copies the generated clone helpers call.
using System.Diagnostics.CodeAnalysis;

namespace FlatSharp.Internal;

public static class VectorCloneHelpers
{
    [return: NotNullIfNotNull(nameof(source))]
    public static IList<T>? Clone<T>(IList<T>? source) where T : struct
        => source == null ? null : new List<T>(source);

    [return: NotNullIfNotNull(nameof(source))]
    public static IList<T>? Clone<T>(IList<T>? source, Func<T, T> cloneItem)
        => source?.Select(cloneItem).ToList();
}
