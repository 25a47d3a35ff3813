/*
 * One observable cell of the shake grid, holding check and highlight flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuabeVik.Editor.ViewModels;

/// <summary>Shake 网格中的一个格子（一个硬件马达坐标，或电脉冲序号）。</summary>
public partial class ShakeCell : ObservableObject
{
    /// <summary>电：脉冲序号；震动：马达坐标。</summary>
    public short Id { get; init; }
    public bool IsElectrical { get; init; }
    /// <summary>
    /// The toolkit generates IsChecked from this field, raising PropertyChanged on change.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    /// <summary>播放游标是否正处于该点（高亮联动，非点击交互）。</summary>
    [ObservableProperty] private bool _isActive;
}
