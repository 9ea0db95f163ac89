/*
 * Renders a modal dialog that edits one Competition through an EditForm, with the render tree
 * built by hand. IsOpen controls whether it is shown: Open sets it, and Close clears it and then
 * raises OnClose for the parent. On a valid submit the dialog hides, saves through the injected
 * CompetitionService, and then raises OnFormSubmit. Each input writes straight into _competition.
 * When the parent supplied the Competition, _competition is that same object, so edits show up
 * there before any save.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CompetitionResults.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CompetitionResults.Shared
{
	/// <summary>
	/// Interactive server rendering is what makes the click and submit handlers below run.
	/// </summary>
	[RenderModeInteractiveServer]
	public class CompetitionEditModal : ComponentBase
	{
		/// <summary>
		/// Only Open, Close and HandleValidSubmit change this. BuildRenderTree reads it to pick the
		/// CSS class and the display style.
		/// </summary>
		public bool IsOpen { get; private set; }
		[Parameter]
		public EventCallback OnClose { get; set; }

		protected override async Task OnInitializedAsync()
		{
			// This starts the dialog on an empty competition with Id 0 when no Competition was
			// passed in, which makes such a save an add; a passed-in Competition is kept.
			_competition ??= new();
		}

		[Inject]
		private CompetitionService CompetitionService { get; set; } = null!;
		private Data.Competition _competition = null!;

		[Parameter]
		public Data.Competition Competition
		{
			get { return _competition; }
			// The form edits the parent's own instance, not a copy, so closing without saving
			// still leaves the edited values in that object.
			set
			{
				if (_competition != value)
				{
					_competition = value;
				}
			}
		}

		[Parameter]
		public EventCallback OnFormSubmit { get; set; }

		/// <summary>
		/// EditForm calls this only after DataAnnotationsValidator finds no errors. Because the
		/// callback is bound to this component, the component re-renders after the handler
		/// finishes, which hides the dialog.
		/// </summary>
		private async Task HandleValidSubmit()
		{
			// This is cleared before the awaits, so the dialog stays hidden even if a save throws.
			IsOpen = false;

			if (_competition.Id == 0)
			{
				await CompetitionService.AddCompetitionAsync(_competition);
			}
			else
			{
				await CompetitionService.UpdateCompetitionAsync(_competition);
			}

			// This is reached only after the save has completed. If the service throws, the parent
			// is not notified.
			await OnFormSubmit.InvokeAsync(true);
		}

		/// <summary>
		/// The parent calls this directly, outside Blazor's event pipeline, so StateHasChanged is
		/// needed to show the dialog.
		/// </summary>
		public async void Open()
		{
			IsOpen = true;
			StateHasChanged();
		}

		private void Close()
		{
			IsOpen = false;
			StateHasChanged();
			// This is not awaited: the re-render is requested first, then the parent's OnClose
			// handler is started.
			OnClose.InvokeAsync();
		}

		/// <summary>
		/// The sequence numbers are fixed literals so that Blazor's diffing can match frames
		/// between renders.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			// For example, when open the class is "modal fade show"; when closed it is "modal fade
			// " with a trailing space.
			builder.AddAttribute(1, "class", "modal fade " + (IsOpen ? "show" : ""));
			builder.AddAttribute(2, "style", "display: " + (IsOpen ? "block" : "none") + ";");
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "modal-dialog modal-lg");
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "modal-content");

			builder.OpenComponent<EditForm>(7);
			builder.AddComponentParameter(8, "Model", _competition);
			// HandleValidSubmit takes no EditContext, so the factory adapts it to the EditContext
			// callback that EditForm expects.
			builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
			// The EditContext argument is not used; the fragment reads and writes _competition
			// directly.
			builder.AddComponentParameter(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
			{
				form.OpenComponent<DataAnnotationsValidator>(11);
				form.CloseComponent();
				form.OpenComponent<ValidationSummary>(12);
				form.CloseComponent();

				form.OpenElement(13, "div");
				form.AddAttribute(14, "class", "modal-header");
				form.AddMarkupContent(15, "<h5 class=\"modal-title\">Edit Competition</h5>");
				form.OpenElement(16, "button");
				form.AddAttribute(17, "type", "button");
				form.AddAttribute(18, "class", "btn-close");
				form.AddAttribute<MouseEventArgs>(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
				form.CloseElement();
				form.CloseElement();

				form.OpenElement(20, "div");
				form.AddAttribute(21, "class", "modal-body");
				form.OpenElement(22, "div");
				form.AddAttribute(23, "class", "form-grid");

				form.OpenElement(24, "div");
				form.AddMarkupContent(25, "<label for=\"name\">Name:</label>");
				// Each input gets the same three parameters. Value feeds the current field,
				// ValueChanged writes edits back, and ValueExpression lets the input find its
				// field in the EditContext for validation state.
				form.OpenComponent<InputText>(26);
				form.AddComponentParameter(27, "id", "name");
				form.AddComponentParameter(28, "Value", _competition.Name);
				form.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _competition.Name = value; }));
				form.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => _competition.Name));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(31, "div");
				form.AddMarkupContent(32, "<label for=\"desc\">Description:</label>");
				form.OpenComponent<InputText>(33);
				form.AddComponentParameter(34, "id", "desc");
				form.AddComponentParameter(35, "Value", _competition.Description);
				form.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _competition.Description = value; }));
				form.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => _competition.Description));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(38, "div");
				form.AddMarkupContent(39, "<label for=\"campingavailable\">Camping on site available:</label>");
				// InputCheckbox uses the same triple, typed as bool.
				form.OpenComponent<InputCheckbox>(40);
				form.AddComponentParameter(41, "id", "campingavailable");
				form.AddComponentParameter(42, "Value", _competition.CampingOnSiteAvailable);
				form.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _competition.CampingOnSiteAvailable = value; }));
				form.AddComponentParameter(44, "ValueExpression", (Expression<Func<bool>>)(() => _competition.CampingOnSiteAvailable));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(45, "div");
				form.AddMarkupContent(46, "<label for=\"tshirtavailable\">T-Shirt available:</label>");
				form.OpenComponent<InputCheckbox>(47);
				form.AddComponentParameter(48, "id", "tshirtavailable");
				form.AddComponentParameter(49, "Value", _competition.TShirtAvailable);
				form.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _competition.TShirtAvailable = value; }));
				form.AddComponentParameter(51, "ValueExpression", (Expression<Func<bool>>)(() => _competition.TShirtAvailable));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(52, "div");
				form.AddMarkupContent(53, "<label for=\"tshirtlink\">T-Shirt image url (link to picture):</label>");
				form.OpenComponent<InputText>(54);
				form.AddComponentParameter(55, "id", "tshirtlink");
				form.AddComponentParameter(56, "Value", _competition.TShirtLink);
				form.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _competition.TShirtLink = value; }));
				form.AddComponentParameter(58, "ValueExpression", (Expression<Func<string>>)(() => _competition.TShirtLink));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(59, "div");
				form.AddMarkupContent(60, "<label for=\"emailtemplate\">Email template footer:</label>");
				// InputTextArea renders a multi-line textarea and is bound the same way.
				form.OpenComponent<InputTextArea>(61);
				form.AddComponentParameter(62, "id", "emailtemplate");
				form.AddComponentParameter(63, "Value", _competition.EmailTemplateFooter);
				form.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _competition.EmailTemplateFooter = value; }));
				form.AddComponentParameter(65, "ValueExpression", (Expression<Func<string>>)(() => _competition.EmailTemplateFooter));
				form.CloseComponent();
				form.CloseElement();

				form.OpenElement(66, "div");
				form.AddMarkupContent(67, "<label for=\"emailtemplate2\">Email template footer CZ:</label>");
				form.OpenComponent<InputTextArea>(68);
				form.AddComponentParameter(69, "id", "emailtemplate2");
				form.AddComponentParameter(70, "Value", _competition.EmailTemplateFooterCZ);
				form.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _competition.EmailTemplateFooterCZ = value; }));
				form.AddComponentParameter(72, "ValueExpression", (Expression<Func<string>>)(() => _competition.EmailTemplateFooterCZ));
				form.CloseComponent();
				form.CloseElement();

				// These two calls close the form-grid div and then the modal-body div.
				form.CloseElement();
				form.CloseElement();

				form.OpenElement(73, "div");
				form.AddAttribute(74, "class", "modal-footer");
				form.OpenElement(75, "button");
				form.AddAttribute(76, "type", "button");
				form.AddAttribute(77, "class", "btn btn-secondary");
				// The footer Close button uses type button so it hides the dialog without
				// submitting the form.
				form.AddAttribute<MouseEventArgs>(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
				form.AddContent(79, "Close");
				form.CloseElement();
				// This is the only submit button. Pressing it makes EditForm validate, and only
				// then call HandleValidSubmit.
				form.AddMarkupContent(80, "<button type=\"submit\" class=\"btn btn-primary\">Save changes</button>");
				form.CloseElement();
			}));
			// This closes the EditForm, and the three calls after it close modal-content,
			// modal-dialog and the outer modal div, in reverse order of opening.
			builder.CloseComponent();

			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
	}
}
