/*
 * Registers an MVC convention that puts one shared route template in front of every controller's
 * routes. It is inserted at index 0, so it runs before the other conventions. Selectors with an
 * attribute route get the prefix combined in front of it, and selectors without one take the
 * prefix alone.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Routing;

namespace ObmeNo.Core;

public static class MvcOptionsExtensions
{
	public static void UseCentralRoutePrefix(this MvcOptions opts, IRouteTemplateProvider routeAttribute)
	{
		opts.Conventions.Insert(0, new RoutePrefix(routeAttribute));
	}

	private class RoutePrefix : IApplicationModelConvention
	{
		private readonly AttributeRouteModel _routePrefix;

		public RoutePrefix(IRouteTemplateProvider route)
		{
			_routePrefix = new AttributeRouteModel(route);
		}

		public void Apply(ApplicationModel application)
		{
			foreach (var selector in application.Controllers.SelectMany(c => c.Selectors))
			{
				if (selector.AttributeRouteModel != null)
				{
					selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(_routePrefix, selector.AttributeRouteModel);
				}
				else
				{
					// A controller with no route attribute of its own is then served at the prefix
					// itself.
					selector.AttributeRouteModel = _routePrefix;
				}
			}
		}
	}
}
