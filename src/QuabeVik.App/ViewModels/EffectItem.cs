/*
 * Positional record that names one effect by app id, UUID and name, with a flag for customization.
 */
namespace QuabeVik.App.ViewModels;

public record EffectItem(
	string AppId,
	string Uuid,
	string Name,
	bool IsCustomized = false);
