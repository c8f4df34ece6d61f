/*
 * Requires settings view models to provide a parameterless NotifierRes method.
 */
namespace Zalsaria.ModelView
{
	public interface ISettingsModelView
	{
		void NotifierRes();
	}
}
