/*
 * Requires quick-settings view models to expose a readable, writable ModelSetting property.
 */
using Zalsaria.Model;

namespace Zalsaria.ModelView
{
	public interface IFastSettingsModelView
	{
		ModelSetting ModeView { get; set; }
	}
}
