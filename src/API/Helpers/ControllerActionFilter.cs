/*
 * Logs, at Fatal level through a log4net logger named ControllerActionFilter, each request's
 * method and path before an action runs and a shortened result type name after it.
 */
using log4net;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Linq;

namespace API.Helpers
{
    public class ControllerActionFilter : ActionFilterAttribute {
        private static readonly ILog _logger = LogManager.GetLogger("ControllerActionFilter");
        public override void OnActionExecuting(ActionExecutingContext context)
        {            
            _logger.Fatal(Environment.NewLine + string.Format("Request: {0}, {1}", context.HttpContext.Request.Method, context.HttpContext.Request.Path));
            base.OnActionExecuting(context);
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            // An action result's ToString usually yields its full type name, so splitting on '.'
            // turns Microsoft.AspNetCore.Mvc.OkObjectResult into OkObjectResult; a null Result
            // logs an empty name.
            _logger.Fatal(Environment.NewLine + "Response: " + context.HttpContext.Request.Method + ", " + $"{context.Result?.ToString().Split('.').Last()}");
            base.OnActionExecuted(context);
        }
        public string GetFormatedDate()
        {
            // Example output: 05-03-2024 14:07:09, with day first and a 24-hour clock.
            return DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        }
    }
}
