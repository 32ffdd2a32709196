/*
 * Contract behind ScenarioController, which sets Mapper in its constructor before any call.
 * Listing and saving take a numeric user id; applying and deleting take only the scenario id.
 */
using API.Models;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IScenarioService
    {
        IMapper Mapper { get; set; }
        IActionResult ApplyScenario(string id);
        IActionResult GetAllScenarios(long userID);
        IActionResult DeleteScenario(string id);
        IActionResult SaveActualScenario(string name, long userID);
        IActionResult SaveSubScenario(JsonScenario jsonScenario, long userID);
    }
}
