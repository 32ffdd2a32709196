/*
 * Answers API calls: GetVersion returns the running application's version string in a 200
 * response, and Save returns an empty 200 response.
 */
using API.Interfaces;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;

namespace API.Services
{
    public class ApiService : IApiService
    {
        #region Fields

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Fields

        #region Methods

        public IActionResult GetVersion()
        {
            // Reads the entry assembly's version, which prints as four dot-separated parts such as
            // 1.0.0.0.
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            return new OkObjectResult(version);
        }

        public IActionResult Save()
        {
            return new OkResult();
        }

        #endregion Methods
    }
}
