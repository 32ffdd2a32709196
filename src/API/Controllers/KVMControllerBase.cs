/*
 * Two base classes share one helper that maps the caller's NameIdentifier claim to a username.
 * KVMController suits Controller-derived classes and exposes the helper as public but hidden from
 * API docs; KVMControllerBase suits ControllerBase-derived ones and keeps it protected. The helper
 * compares each user's Id text to the claim and returns "error" when none matches.
 */
using Database;
using Database.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace API.Controllers
{
	public class KVMController : Controller
	{
		[ApiExplorerSettings(IgnoreApi = true)]
		public String getUserOfRequest()
		{
			// A missing claim makes FindFirst return null, so reading Value then throws
			// NullReferenceException.
			string userId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value;

			using (SwitchingManagerContext db = new SwitchingManagerContext())
			{
				foreach (User user in db.Users)
				{
					if (user.Id.ToString() == userId)
					{
						return user.Username;
					}
				}
			}

			return "error";
		}
	}

	public class KVMControllerBase : ControllerBase
	{
		protected String getUserOfRequest()
		{
			string userId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value;

			using (SwitchingManagerContext db = new SwitchingManagerContext())
			{
				foreach (User user in db.Users)
				{
					if (user.Id.ToString() == userId)
					{
						return user.Username;
					}
				}
			}

			return "error";
		}
	}
}
