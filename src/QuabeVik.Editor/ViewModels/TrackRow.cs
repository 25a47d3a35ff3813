/*
 * Wraps one effect track model for editing and timeline display, writing every change straight
 * into the model and raising PropertyChanged for each value derived from it. Inspector setters
 * call BeforeChange before mutating, so an undo point can be taken, and the time setters then call
 * TimeEdited. The drag methods SetStart, SetStartRaw and SetEndRaw skip both hooks and only
 * notify, so the caller handles undo and rebuilding after release. Bar position and width are
 * derived from the times at 0.4 px per ms.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeVik.Editor.Models;
using IxreZa;

namespace QuabeVik.Editor.ViewModels;
public class TrackRow : ObservableObject
{
    /// <summary>时间轴刻度：与 MainWindow 标尺一致，每毫秒 0.4px。</summary>
    public const double PxPerMs = 0.4;

    /// <summary>编辑动作撤销点（在 ObservableObject 基础上补这一个）。</summary>
    public Action? BeforeChange;

    /// <summary>起止时间经 inspector 改动后（拖动不走这里，松手时统一重建时间轴）。</summary>
    public Action? TimeEdited;
    public EffectEdit_TrackObj Model { get; }

    public TrackRow(EffectEdit_TrackObj model)
    {
        Model = model;
    }
    #region 展示属性

    public string Uuid => Model.Uuid;

    /// <summary>电刺激（Lightning）区分；驱动纵览/侧边栏/Shake 时间序列的着色与串编辑。</summary>
    public bool IsElectrical => Model.ActionType == Eff_ActionType.Electrical;
    /// <summary>
    /// Shown in the strip badge: 电刺激 for electrical tracks, 震动 otherwise.
    /// </summary>
    public string Kind => IsElectrical ? "电刺激" : "震动";
    /// <summary>绘制区内的左边距，与格子刻度对齐（毫秒 → 像素）。</summary>
    public double BarLeft => StartTime * PxPerMs;

    /// <summary>色块宽度；至少 8px 保证很短的段也可点/可见。</summary>
    public double BarWidth => Math.Max(8, (EndTime - StartTime) * PxPerMs);

    public string EditName
    {
        get => Model.EditName;
        set
        {
            // Comparing first keeps an unchanged value from creating an empty undo point.
            if (Model.EditName != value)
            {
                BeforeChange?.Invoke();
                Model.EditName = value;
                OnPropertyChanged();
            }
        }
    }

    public int StartTime
    {
        set
        {
            // Negative input becomes 0; if the new start passes the end, the end is pushed up to
            // match, e.g. start 500 on a 200–400 track gives 500–500.
            int v = Math.Max(0, value);
            if (Model.StartTime == v)
                return;
            BeforeChange?.Invoke();
            Model.StartTime = v;
            if (Model.EndTime < v) Model.EndTime = v;
            OnPropertyChanged();
            // EndTime is raised as well because the line above may have moved it.
            OnPropertyChanged(nameof(EndTime));
            OnPropertyChanged(nameof(TimeRangeText));
            OnPropertyChanged(nameof(BarLeft));
            OnPropertyChanged(nameof(BarWidth));
            // TimeEdited comes last so a listener sees the final start and end.
            TimeEdited?.Invoke();
        }
        get => Model.StartTime;
    }

    public int EndTime
    {
        set
        {
            // The end cannot go below the current start, e.g. 100 on a 200–400 track becomes 200;
            // unlike StartTime this never moves the other bound.
            int v = Math.Max(Model.StartTime, value);
            if (Model.EndTime == v)
                return;
            BeforeChange?.Invoke();
            Model.EndTime = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TimeRangeText));
            OnPropertyChanged(nameof(BarWidth));
            TimeEdited?.Invoke();
        }
        get => Model.EndTime;
    }

    /// <summary>整块拖移：同时平移起止，且不越出时间轴左缘。</summary>
    public void SetStart(int newStart)
    {
        int start = Math.Max(0, newStart);
        // Duration is read before the start moves so the whole block shifts, e.g. 200–500 dragged
        // to −50 becomes 0–300.
        int dur = Model.EndTime - Model.StartTime;
        Model.StartTime = start;
        Model.EndTime = start + dur;
        // No equality check here, so every drag step notifies.
        RaiseTimeChanged();
    }

    /// <summary>拖边缘调起始时间：钳制在 [0, 当前结束]。</summary>
    public void SetStartRaw(int value)
    {
        // EndTime is the upper bound, e.g. 600 on a 200–400 track gives 400, a zero-length
        // segment.
        int v = Math.Clamp(value, 0, Model.EndTime);
        if (Model.StartTime == v)
            return;
        Model.StartTime = v;
        RaiseTimeChanged();
    }

    /// <summary>拖边缘调结束时间：钳制不小于起始。</summary>
    public void SetEndRaw(int value)
    {
        int v = Math.Max(value, Model.StartTime);
        if (Model.EndTime == v)
            return;
        Model.EndTime = v;
        RaiseTimeChanged();
    }

    /// <summary>
    /// Shared by the drag methods; covers every property derived from the two times.
    /// </summary>
    private void RaiseTimeChanged()
    {
        OnPropertyChanged(nameof(StartTime));
        OnPropertyChanged(nameof(EndTime));
        OnPropertyChanged(nameof(TimeRangeText));
        OnPropertyChanged(nameof(BarLeft));
        OnPropertyChanged(nameof(BarWidth));
    }

    public int StartIntensity
    {
        set
        {
            if (Model.StartIntensity != value)
            {
                BeforeChange?.Invoke();
                // Stored within 0–100, e.g. 130 is stored as 100.
                Model.StartIntensity = Math.Clamp(value, 0, 100);
                OnPropertyChanged();
            }
        }
        get => Model.StartIntensity;
    }

    public int EndIntensity
    {
        set
        {
            if (Model.EndIntensity != value)
            {
                BeforeChange?.Invoke();
                Model.EndIntensity = Math.Clamp(value, 0, 100);
                OnPropertyChanged();
            }
        }
        get => Model.EndIntensity;
    }

    /// <summary>马达输出间隔（ms），不小于 0。</summary>
    public int Interval
    {
        set
        {
            if (Model.Interval != value)
            {
                BeforeChange?.Invoke();
                // Negative intervals are stored as 0.
                Model.Interval = Math.Max(0, value);
                OnPropertyChanged();
            }
        }
        get => Model.Interval;
    }

    /// <summary>只播一次、不重复。</summary>
    public bool Once
    {
        set
        {
            if (Model.Once != value)
            {
                BeforeChange?.Invoke();
                Model.Once = value;
                OnPropertyChanged();
            }
        }
        get => Model.Once;
    }

    /// <summary>强度形状：0 = 瞬变；其余 = 起止之间渐变。</summary>
    public int IntensityModeIndex
    {
        set
        {
            // The index is cast straight to the enum, so it must equal the enum's numeric value.
            var m = (Eff_IntensityMode)value;
            if (Model.IntensityMode == m)
                return;
            BeforeChange?.Invoke();
            Model.IntensityMode = m;
            OnPropertyChanged();
            // IsFadeVisible depends on the mode, so it is raised too.
            OnPropertyChanged(nameof(IsFadeVisible));
        }
        get => (int)Model.IntensityMode;
    }

    /// <summary>终止强度输入框仅在非瞬变模式显示。</summary>
    public bool IsFadeVisible => Model.IntensityMode != Eff_IntensityMode.Const;

    /// <summary>
    /// e.g. a 200–400 track reads "200–400 ms".
    /// </summary>
    public string TimeRangeText => $"{Model.StartTime}–{Model.EndTime} ms";

    /// <summary>
    /// 通知全部可编辑字段已变化，用于整体刷新。
    /// </summary>
    public void RefreshAll()
    {
        // Raises every bound property, for use after the model has changed outside these setters.
        OnPropertyChanged(nameof(EditName));
        OnPropertyChanged(nameof(StartTime));
        OnPropertyChanged(nameof(EndTime));
        OnPropertyChanged(nameof(StartIntensity));
        OnPropertyChanged(nameof(EndIntensity));
        OnPropertyChanged(nameof(Interval));
        OnPropertyChanged(nameof(Once));
        OnPropertyChanged(nameof(IntensityModeIndex));
        OnPropertyChanged(nameof(IsFadeVisible));
        OnPropertyChanged(nameof(TimeRangeText));
        OnPropertyChanged(nameof(BarLeft));
        OnPropertyChanged(nameof(BarWidth));
    }
    #endregion
}
