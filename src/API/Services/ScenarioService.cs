/*
 * Turns scenario operations on KvmExtenderManager.ScenarioManager into ASP.NET Core action
 * results. Each method passes its arguments to the matching manager call, which reports its
 * outcome as an integer HTTP status code, and a switch turns that code into a result object. Any
 * code without its own case becomes a bare 500. The Mapper property converts between the Scenario
 * database model and the JsonScenario API model; if it is null when needed, the
 * NullReferenceException is caught like any other exception. Every exception is logged through the
 * shared static logger and returned as 500.
 */
using API.Interfaces;
using API.Models;
using AutoMapper;
using Database.Model;
using KVM.Protocol;
using log4net;
using log4net.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace API.Services
{
    public class ScenarioService : IScenarioService
    {
        #region private members

        /// <summary>
        /// Static, so all instances share one logger, named after ScenarioService through
        /// reflection.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #endregion private members

        #region public Members

        /// <summary>
        /// No constructor assigns this, so it must be set from outside before GetAllScenarios or
        /// SaveSubScenario needs it.
        /// </summary>
        public IMapper Mapper { get; set; }

        #endregion public Members

        public IActionResult ApplyScenario(string id)
        {
            try
            {
                // The manager returns a plain int, which is matched against the StatusCodes
                // constants below.
                var result = KvmExtenderManager.ScenarioManager.ApplyScenario(id);
                switch (result)
                {
                    case StatusCodes.Status200OK:
                        return new OkResult();

                    case StatusCodes.Status404NotFound:
                        // The id is placed in the body, so id "abc" gives "No scenario with id abc
                        // found".
                        return new NotFoundObjectResult($"No scenario with id {id} found");

                    case StatusCodes.Status500InternalServerError:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                    // Any other code, for example 400, is also reported as 500 with no body, so
                    // callers cannot tell it apart from a real server error.
                    default:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);
                }
            }
            catch (Exception e)
            {
                // Message and stack trace are logged as separate entries.
                Logger.Error("Error while applying scenario!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Gets from KvmExtenderManager the list of all scenarios
        /// </summary>
        /// <returns></returns>
        public IActionResult GetAllScenarios(long userID)
        {
            try
            {
                // Stays null when the manager returns null, so the caller then gets 200 with a
                // null body rather than 404 or an empty list.
                List<JsonScenario> scenarioObjects = null;
                var scenarios = KvmExtenderManager.ScenarioManager.GetAllScenarios(userID);
                if (scenarios != null)
                {
                    // An empty list from the manager maps to an empty list, which is different
                    // from the null case above.
                    scenarioObjects = Mapper.Map<List<Scenario>, List<JsonScenario>>(scenarios);
                }

                return new OkObjectResult(scenarioObjects);
            }
            catch (Exception e)
            {
                Logger.Error("Error while getting scenario!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        public IActionResult DeleteScenario(string id)
        {
            try
            {
                var result = KvmExtenderManager.ScenarioManager.DeleteScenario(id);
                switch (result)
                {
                    case StatusCodes.Status200OK:
                        return new OkResult();

                    case StatusCodes.Status404NotFound:
                        return new NotFoundObjectResult($"No scenario with id {id} found");

                    case StatusCodes.Status500InternalServerError:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                    default:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);
                }
            }
            catch (Exception e)
            {
                // Unlike ApplyScenario, only the message is logged here, with no stack trace.
                Logger.Error("Scenario DeleteFromDatabase error");
                Logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Saves actual scenario to main database
        /// </summary>
        /// <param name="name"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IActionResult SaveActualScenario(string name, long userID)
        {
            try
            {
                var result = KvmExtenderManager.ScenarioManager.SaveActualScenario(name, userID);
                switch (result)
                {
                    case StatusCodes.Status200OK:
                        return new OkResult();

                    // The manager reports a name collision with 409, which is passed on with a
                    // fixed message.
                    case StatusCodes.Status409Conflict:
                        return new ConflictObjectResult("Scenario name already exists");

                    case StatusCodes.Status500InternalServerError:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                    default:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Scenario save in database error");
                Logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        public IActionResult SaveSubScenario(JsonScenario jsonScenario, long userID)
        {
            try
            {
                // Mapping runs inside the try, so a mapping failure also ends as a logged 500.
                var scenario = Mapper.Map<JsonScenario, Scenario>(jsonScenario);
                var result = KvmExtenderManager.ScenarioManager.SaveSubScenario(scenario, userID);
                switch (result)
                {
                    case StatusCodes.Status200OK:
                        return new OkResult();

                    case StatusCodes.Status409Conflict:
                        return new ConflictObjectResult("Scenario name already exists");

                    case StatusCodes.Status500InternalServerError:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                    default:
                        return new StatusCodeResult(StatusCodes.Status500InternalServerError);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Scenario save in database error");
                Logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
