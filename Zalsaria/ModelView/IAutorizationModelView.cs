/*
 * Declares a boolean-returning authorization start and a parameterless NotifierRes for view
 * models.
 */
using Zalsaria.Model;

namespace Zalsaria.ModelView
{
	public interface IAutorizationModelView
	{
		bool startAuthorization(); //Запрос авторизации        
		void NotifierRes();
	}
}
