/*
 * A tick's X position paired with its display label.
 */
namespace QuabeVik.Editor.ViewModels;
public record TickMark(double X, string Label);
