/*
 * Error page model that disables response caching and, on GET, records an identifier for the
 * failing request so the page can show it.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CompetitionResults.Pages
{
	[IgnoreAntiforgeryToken]
	[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
	public class ErrorModel : PageModel
	{
		public string? RequestId { get; set; }

		public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

		private readonly ILogger<ErrorModel> _logger;
		public ErrorModel(ILogger<ErrorModel> logger)
		{
			_logger = logger;
		}
		public void OnGet()
		{
			// Prefers the current diagnostic activity's id and falls back to the connection's
			// trace identifier when no activity is running.
			RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
		}
	}
}
