/*
 * Contract for global settings: reading interfaces and settings, saving new settings with the
 * acting username, reloading the virtual machine file, and a switch test.
 */
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IGlobalSettingsService
    {
        IActionResult GetInterfaces();
        IActionResult GetSettings();
        IActionResult SetSettings(GlobalSettingsAPI newSettings, string username);
        IActionResult ReloadVmFile();
        IActionResult SwitchTest();
    }
}
