/*
 * Holds a dot's geometry, fixed once the object is created, and a Level that raises change
 * notifications so bound views update live.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuabeVik.App.ViewModels;

/// A vest electrode dot rendered live.
public partial class VestDot : ObservableObject
{
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; } = 20;
    public double H { get; init; } = 28;
    public double Angle { get; init; }
    [ObservableProperty] private double _level;
}
