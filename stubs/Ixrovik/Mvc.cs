/*
 * Stand-in for the platform's MVC plumbing: the base controller (gate, administrator and feature
 * checks, JSON and error results), the controller gate that refuses anonymous requests, and the
 * route constraint that matches only actions whose HTTP method attribute allows the request.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;

namespace Ixrovik.Services
{
    /// <summary>Lets signed-in users through; an anonymous request gets 401.</summary>
    public class ControllerGate
    {
        public virtual ActionResult Check(HttpContextBase context)
        {
            var user = Sitecore.Context.User;
            return user == null || string.Equals(user.Name, @"extranet\Anonymous", StringComparison.OrdinalIgnoreCase) ? BaseController.Error(HttpStatusCode.Unauthorized, "Sign-in required.") : null;
        }
    }

    public abstract class BaseController : Controller
    {
        private readonly ControllerGate gate;
        protected BaseController(ControllerGate gate) { this.gate = gate ?? new ControllerGate(); }

        protected override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            var denial = gate.Check(context.HttpContext);
            if (denial != null) context.Result = denial;
        }

        protected bool EnsureAdministrator() => Sitecore.Context.User?.IsAdministrator == true;

        /// <summary>A feature is on unless the site turns it off; a request to a feature that is off is refused.</summary>
        protected void EnsureFeature(string feature)
        {
            if (!Sitecore.Configuration.Settings.GetBoolSetting("Ixrovik.Features." + feature + ".Enabled", true)) throw new HttpException(404, "Feature '" + feature + "' is disabled.");
        }

        protected ActionResult JsonResult(object data) => new ContentResult { Content = JsonConvert.SerializeObject(data), ContentType = "application/json" };
        protected ActionResult ErrorResult(HttpStatusCode status, string message) => Error(status, message);
        internal static ActionResult Error(HttpStatusCode status, string message) => new StatusJson((int)status, JsonConvert.SerializeObject(new { error = message }));

        protected override void OnException(ExceptionContext context)
        {
            var status = context.Exception is HttpException http ? http.GetHttpCode() : 500;
            if (status == 500) TraceLogResolver.Resolve().Error<BaseController>("Request failed.", context.Exception);
            context.Result = Error((HttpStatusCode)status, context.Exception.Message);
            context.ExceptionHandled = true;
        }

        private sealed class StatusJson : ActionResult
        {
            private readonly int status; private readonly string body;
            public StatusJson(int status, string body) { this.status = status; this.body = body; }
            public override void ExecuteResult(ControllerContext context)
            {
                var response = context.HttpContext.Response;
                response.StatusCode = status; response.ContentType = "application/json"; response.Write(body);
            }
        }
    }
}

namespace Ixrovik.Mvc
{
    /// <summary>Matches a route only for an action of the controller whose HTTP method attribute allows the request's method.</summary>
    public sealed class MvcActionHttpMethodConstraint : IRouteConstraint
    {
        private readonly Type controller;
        public MvcActionHttpMethodConstraint(Type controller) { this.controller = controller; }

        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            if (routeDirection == RouteDirection.UrlGeneration) return true;
            var action = values[parameterName] as string;
            var method = httpContext.Request.HttpMethod;
            return controller.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => string.Equals(m.Name, action, StringComparison.OrdinalIgnoreCase) && typeof(ActionResult).IsAssignableFrom(m.ReturnType) || string.Equals(m.Name, action, StringComparison.OrdinalIgnoreCase) && m.ReturnType.IsGenericType && typeof(ActionResult).IsAssignableFrom(m.ReturnType.GetGenericArguments()[0]))
                .Any(m => Allows(m, method));
        }

        private static bool Allows(MethodInfo action, string method)
        {
            var verbs = action.GetCustomAttributes(true).Select(a => a is HttpGetAttribute ? "GET" : a is HttpPostAttribute ? "POST" : a is HttpPutAttribute ? "PUT" : a is HttpDeleteAttribute ? "DELETE" : null).Where(v => v != null).ToList();
            return verbs.Count == 0 || verbs.Contains(method, StringComparer.OrdinalIgnoreCase);
        }
    }
}
