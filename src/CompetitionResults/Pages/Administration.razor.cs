/*
 * Renders a user administration page on which a signed-in Admin, Manager or User lists, creates,
 * edits and deletes ASP.NET Core Identity accounts. On initialization it creates any of the three
 * role names that are missing, gives the seeded admin account the Admin role, stores the current
 * principal, picks the roles its dropdown may offer, then loads the user list. Rendering reads
 * shared fields: the user list, the popup flag, the account being edited and the selected role.
 * Button handlers change these fields and Blazor then re-renders. EditUser or AddNewUser must set
 * objUser and CurrentUserRole before the popup opens, and SaveUser and DeleteUser reload the list
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using CompetitionResults.Data;

namespace CompetitionResults.Pages
{
	[Route("/administration")]
	public class Administration : ComponentBase
	{
		[Inject]
		private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
		[Inject]
		private RoleManager<IdentityRole> _RoleManager { get; set; }
		[Inject]
		private UserManager<ApplicationUser> _UserManager { get; set; }

		/// <summary>
		/// Decides whether BuildPopup runs. AddNewUser and EditUser set it; ClosePopup, DeleteUser
		/// and a successful SaveUser clear it.
		/// </summary>
		private bool ShowPopup = false;
		/// <summary>
		/// The account shown in the popup. An empty Id marks a new account: the popup then shows a
		/// UserName input instead of the Id and name, hides Delete, and SaveUser creates instead of
		/// updating. PasswordHash holds the typed password text, and "*****" means it is unchanged.
		/// </summary>
		private ApplicationUser objUser = new ApplicationUser();
		private System.Security.Claims.ClaimsPrincipal CurrentUser;
		private ApplicationUser CurrentApplicationUser;
		/// <summary>
		/// Holds the role selected in the popup dropdown for the edited account, not the role of
		/// the signed-in user.
		/// </summary>
		private string CurrentUserRole {get;set;} = "User";
		private List<ApplicationUser> ColUsers = new List<ApplicationUser>();
		/// <summary>
		/// The roles the dropdown offers. It stays empty when the current principal is in none of
		/// the three roles.
		/// </summary>
		private List<string> Options = new List<string>();
		private string strError = "";
		
		private const string ADMINISTRATION_ROLE = "Admin";
		private const string MANAGER_ROLE = "Manager";
		private const string USER_ROLE = "User";
		
		/// <summary>
		/// Supplied by an ancestor component and awaited once in OnInitializedAsync.
		/// </summary>
		[CascadingParameter] private Task<AuthenticationState> authenticationStateTask { get; set; }

		/// <summary>
		/// Each sequence number is fixed to its source position so the renderer can match frames
		/// between renders. Inside loops every iteration reuses the same numbers. AuthorizeView
		/// shows the Authorized fragment only to principals in at least one of the comma-separated
		/// roles.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, "<h3>Administration</h3>\r\n");
			builder.OpenComponent<AuthorizeView>(1);
			builder.AddComponentParameter(2, "Roles", "Admin, Manager, User");
			builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => authorizedBuilder => BuildAuthorizedContent(authorizedBuilder, context)));
			builder.AddAttribute(96, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorizedBuilder =>
			{
				notAuthorizedBuilder.AddMarkupContent(97, "<p>You're not loggged in.</p>");
			}));
			builder.CloseComponent();
		}

		private void BuildAuthorizedContent(RenderTreeBuilder builder, AuthenticationState context)
		{
			// Repeats the role test on the cascaded principal. The else branch shows a message
			// that names only the Admin role.
			if (context.User.IsInRole(ADMINISTRATION_ROLE) || context.User.IsInRole(MANAGER_ROLE) || context.User.IsInRole(USER_ROLE))
			{
				// USER TABLE =============================================
				builder.OpenElement(4, "table");
				builder.AddAttribute(5, "class", "table");
				builder.AddMarkupContent(6, "<thead><tr><th>Id</th>\r\n\t\t\t\t\t\t<th>User Name</th>\r\n\t\t\t\t\t\t<th>Email</th>\r\n\t\t\t\t\t\t<th>Action</th></tr></thead>\r\n\t\t\t\t");
				builder.OpenElement(7, "tbody");
				foreach (var user in ColUsers)
				{
					builder.OpenElement(8, "tr");
					builder.OpenElement(9, "td");
					// Only the first five characters of each Id are shown, followed by an
					// ellipsis.
					builder.AddContent(10, user.Id.Substring(0, 5));
					builder.AddContent(11, " ...");
					builder.CloseElement();
					builder.OpenElement(13, "td");
					builder.AddContent(14, user.UserName);
					builder.CloseElement();
					builder.OpenElement(16, "td");
					builder.AddContent(17, user.Email);
					builder.CloseElement();
					builder.OpenElement(19, "td");
					builder.OpenElement(20, "button");
					builder.AddAttribute(21, "class", "btn btn-primary");
					// The foreach variable is fresh on each iteration, so each Edit button passes
					// its own row's user.
					builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user)));
					builder.AddMarkupContent(23, "\r\n\t\t\t\t\t\t\t\t\tEdit\r\n\t\t\t\t\t\t\t\t");
					builder.CloseElement();
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();

				// The popup is rendered inline after the table. It becomes visible through its
				// display:block style, with no script involved.
				if (ShowPopup)
				{
					BuildPopup(builder);
				}

				// Only Admins and Managers get Add User. A plain User can only edit the rows
				// GetUsers lists for them.
				if (context.User.IsInRole(ADMINISTRATION_ROLE) || context.User.IsInRole(MANAGER_ROLE))
				{
					builder.OpenElement(88, "button");
					builder.AddAttribute(89, "class", "btn btn-success");
					builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewUser));
					builder.AddContent(91, "Add User");
					builder.CloseElement();
				}
			}
			else
			{
				builder.OpenElement(92, "p");
				builder.AddContent(93, "You're not signed in as a user in ");
				builder.AddContent(94, ADMINISTRATION_ROLE);
				builder.AddContent(95, ".");
				builder.CloseElement();
			}
		}

		private void BuildPopup(RenderTreeBuilder builder)
		{
			builder.OpenElement(24, "div");
			builder.AddAttribute(25, "class", "modal");
			builder.AddAttribute(26, "tabindex", "-1");
			builder.AddAttribute(27, "style", "display:block");
			builder.AddAttribute(28, "role", "dialog");
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "modal-dialog");
			builder.OpenElement(31, "div");
			builder.AddAttribute(32, "class", "modal-content");

			// HEADER =============================================
			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "modal-header");
			builder.AddMarkupContent(35, "<h3 class=\"modal-title\">Edit User</h3>");
			builder.OpenElement(36, "button");
			builder.AddAttribute(37, "type", "button");
			builder.AddAttribute(38, "class", "close");
			builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
			builder.AddMarkupContent(40, "<span aria-hidden=\"true\">X</span>");
			builder.CloseElement();
			builder.CloseElement();

			// BODY =============================================
			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "modal-body");
			// The Id is shown only for existing accounts.
			if (objUser.Id != "")
			{
				builder.OpenElement(44, "p");
				builder.AddContent(45, objUser.Id);
				builder.CloseElement();
			}
			// An existing name is read-only because the update path in SaveUser never copies
			// UserName.
			if (objUser.Id != "")
			{
				builder.OpenElement(46, "p");
				builder.AddContent(47, objUser.UserName);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(48, "input");
				builder.AddAttribute(49, "class", "form-control");
				builder.AddAttribute(50, "type", "text");
				builder.AddAttribute(51, "placeholder", "UserName");
				builder.AddAttribute(52, "value", BindConverter.FormatValue(objUser.UserName));
				// The binder writes the field on the change event. SetUpdatesAttributeName tells
				// the renderer that the browser edits the value attribute, so the two stay in
				// sync.
				builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => objUser.UserName = value, objUser.UserName));
				builder.SetUpdatesAttributeName("value");
				builder.CloseElement();
			}

			builder.OpenElement(54, "input");
			builder.AddAttribute(55, "class", "form-control");
			builder.AddAttribute(56, "type", "text");
			builder.AddAttribute(57, "placeholder", "Email");
			builder.AddAttribute(58, "value", BindConverter.FormatValue(objUser.Email));
			builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, value => objUser.Email = value, objUser.Email));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			builder.OpenElement(61, "input");
			builder.AddAttribute(62, "class", "form-control");
			builder.AddAttribute(63, "type", "password");
			builder.AddAttribute(64, "placeholder", "Password");
			// Listed and new accounts start with "*****" here. On update, leaving it untouched
			// makes SaveUser skip the password reset.
			builder.AddAttribute(65, "value", BindConverter.FormatValue(objUser.PasswordHash));
			builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => objUser.PasswordHash = value, objUser.PasswordHash));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			builder.OpenElement(68, "select");
			builder.AddAttribute(69, "class", "form-control");
			builder.AddAttribute(70, "value", BindConverter.FormatValue(CurrentUserRole));
			builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value =>
			{
				// Values outside Options are ignored. For a Manager, Options lacks "Admin", so a
				// change to "Admin" leaves CurrentUserRole as it was.
				if (Options.Contains(value))
				{
					CurrentUserRole = value;
				}
			}, CurrentUserRole));
			builder.SetUpdatesAttributeName("value");
			foreach (var option in Options)
			{
				builder.OpenElement(72, "option");
				builder.AddAttribute(73, "value", option);
				builder.AddContent(74, option);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.AddMarkupContent(75, "<br><br>");

			builder.OpenElement(76, "button");
			builder.AddAttribute(77, "class", "btn btn-primary");
			builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUser));
			builder.AddMarkupContent(79, "\r\n\t\t\t\t\t\t\t\t\tSave\r\n\t\t\t\t\t\t\t\t");
			builder.CloseElement();

			// Delete is offered only for existing accounts.
			if (objUser.Id != "")
			{
				builder.OpenElement(80, "button");
				builder.AddAttribute(81, "class", "btn btn-danger");
				builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteUser));
				builder.AddMarkupContent(83, "\r\n\t\t\t\t\t\t\t\t\t\tDelete\r\n\t\t\t\t\t\t\t\t\t");
				builder.CloseElement();
			}

			builder.AddMarkupContent(84, "<br>");
			builder.OpenElement(85, "span");
			builder.AddAttribute(86, "style", "color:red");
			// Shows errors from SaveUser. GetUsers resets it to empty.
			builder.AddContent(87, strError);
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		protected override async Task OnInitializedAsync()
		{
			// Create Administration, Manager and User Roles ==========================================
			foreach (var role in new[] { ADMINISTRATION_ROLE, MANAGER_ROLE, USER_ROLE })
			{
				// A role is created only when it is missing, so repeated page loads add no
				// duplicates.
				if (await _RoleManager.FindByNameAsync(role) == null)
				{
					await _RoleManager.CreateAsync(new IdentityRole(role));
				}
			}

			// Add Administrator ADMIN ============================================= 
			ApplicationUser AdminUser = await _UserManager.FindByNameAsync("admin@results.example");
			// Nothing happens if the seeded account is not registered. If it is registered, it
			// gets the Admin role when it lacks it.
			if (AdminUser != null)
			{
				var result1 = await _UserManager.IsInRoleAsync(AdminUser, ADMINISTRATION_ROLE);
				if (!result1) {
						await _UserManager.AddToRoleAsync(AdminUser, ADMINISTRATION_ROLE);
				}
			}

			var user = (await authenticationStateTask).User;
			CurrentUser = user;
			// This account's DomainName later filters a Manager's list and is copied onto accounts
			// created here.
			CurrentApplicationUser = await _UserManager.FindByNameAsync(CurrentUser.Identity.Name);
			// ASSIGNMENT OF ROLES TO OPTION LIST ============================================= 
			if (CurrentUser.IsInRole(ADMINISTRATION_ROLE)) {
				// "Viewer" is not one of the three roles that SaveUser handles. Choosing it
				// removes all three roles on update and adds none on create.
				Options = new List<string>() { "Viewer", "User", "Manager", "Admin" };
			}
			else if (CurrentUser.IsInRole(MANAGER_ROLE)) {
				Options = new List<string>() { "Viewer", "User", "Manager" };
			}
			else if (CurrentUser.IsInRole(USER_ROLE)) {
				Options = new List<string>() { "Viewer", "User" };
			}

			// Runs after Options and CurrentApplicationUser are set, because GetUsers reads the
			// stored principal.
			await GetUsers();
		}

		/// <summary>
		/// Rebuilds ColUsers from scratch according to the current principal's highest role. Each
		/// branch copies only Id, UserName and Email and sets PasswordHash to "*****", so the popup
		/// starts from the placeholder.
		/// </summary>
		public async Task GetUsers()
		{
			strError = "";
			ColUsers = new List<ApplicationUser>();

			// ADMINISTRATION - ALL USERS =============================================
			if (CurrentUser.IsInRole(ADMINISTRATION_ROLE)) {
				var users = from u in _UserManager.Users 
							select new ApplicationUser { 
								Id = u.Id, 
								UserName = u.UserName,
								Email = u.Email,
								PasswordHash = "*****"		};
				foreach (var user in users)
				{
					ColUsers.Add(user);
				}
			}
			
			//MANAGER - ALL USERS (EXCEPT ROLE ADMINISTRATION)
			else if (CurrentUser.IsInRole(MANAGER_ROLE))
			{
				// Admin Ids are fetched once. Each same-domain user whose Id is among them is then
				// skipped. For example, a domain with A (Admin), B and C lists B and C.
				var Admins = (from admins in await _UserManager.GetUsersInRoleAsync(ADMINISTRATION_ROLE) select admins.Id);
				var users = from u in _UserManager.Users
							where u.DomainName == CurrentApplicationUser.DomainName
							select new ApplicationUser
							{
								Id = u.Id,
								UserName = u.UserName,
								Email = u.Email,
								PasswordHash = "*****"
							};

				foreach (var user in users)
				{
					if (Admins.Contains(user.Id) != true) {
						ColUsers.Add(user);
					}
				}
			}

			//USER - ONLY HIMSELF
			else if (CurrentUser.IsInRole(USER_ROLE))
			{
				// A plain User sees only the row whose UserName equals their identity name.
				var users = from u in _UserManager.Users
							where u.UserName == CurrentUser.Identity.Name
							select new ApplicationUser
							{
								Id = u.Id,
								UserName = u.UserName,
								Email = u.Email,
								PasswordHash = "*****"
							};
				foreach (var user in users)
				{
					ColUsers.Add(user);
				}
			}

		}
		/// <summary>
		/// The empty Id selects the create path in SaveUser, and the role defaults to User.
		/// </summary>
		private void AddNewUser()
		{
			objUser = new ApplicationUser();
			objUser.PasswordHash = "*****";
			objUser.Id = "";
			CurrentUserRole = USER_ROLE;
			ShowPopup = true;
		}
		private async Task SaveUser()
		{
			try
			{
				ApplicationUser user;
				
				// UPDATE USER - ID IS NOT EMPTY =============================================
				if (objUser.Id != "")
				{
					// Only Email is copied from the form onto the stored account. The name and
					// other fields keep their stored values.
					user = await _UserManager.FindByIdAsync(objUser.Id);
					user.Email = objUser.Email;
					var updateResult = await _UserManager.UpdateAsync(user);
					if (!updateResult.Succeeded)
					{
						strError = updateResult.Errors.FirstOrDefault()?.Description ?? "Update error";
						return;
					}
					// CHANGE PASSWORD - PASSWORD IS NOT '*****'
					if (objUser.PasswordHash != "*****")
					{
						// A reset token is generated and used at once, so no current password is
						// needed.
						var Token = await _UserManager.GeneratePasswordResetTokenAsync(user);
						var resetPasswordResult = await _UserManager.ResetPasswordAsync(user, Token, objUser.PasswordHash);
						if (!resetPasswordResult.Succeeded)
						{
							if (resetPasswordResult.Errors.FirstOrDefault() != null)
							{
								strError = resetPasswordResult.Errors.FirstOrDefault().Description;
								return;
							}
							else
							{
								strError = "Pasword error";
								return;
							}
						}
					}
					// UPDATE ROLES
					var UserResult=await _UserManager.IsInRoleAsync(user, ADMINISTRATION_ROLE);
					// For each of the three roles, the code adds it if it is selected and missing,
					// and removes it if it is present and unselected. Both operands of & are
					// always evaluated, which gives the same result as &&. Example: a Manager
					// switched to Admin gains Admin, loses Manager, and User stays absent.
					if((CurrentUserRole== ADMINISTRATION_ROLE) & !UserResult) {
						await _UserManager.AddToRoleAsync(user, ADMINISTRATION_ROLE);
					} else if((CurrentUserRole!= ADMINISTRATION_ROLE) & UserResult) {
						await _UserManager.RemoveFromRoleAsync(user, ADMINISTRATION_ROLE);
					}

					UserResult = await _UserManager.IsInRoleAsync(user, MANAGER_ROLE);
					if((CurrentUserRole== MANAGER_ROLE) & !UserResult) {
							await _UserManager.AddToRoleAsync(user, MANAGER_ROLE);
					} else if((CurrentUserRole!= MANAGER_ROLE) & UserResult) {
							await _UserManager.RemoveFromRoleAsync(user, MANAGER_ROLE);
					}

					UserResult = await _UserManager.IsInRoleAsync(user, USER_ROLE);
					if ((CurrentUserRole == USER_ROLE) & !UserResult) {
						await _UserManager.AddToRoleAsync(user, USER_ROLE);
					}  else if((CurrentUserRole!= USER_ROLE) & UserResult ){
						await _UserManager.RemoveFromRoleAsync(user, USER_ROLE);
					}
				}
				else  // CREATE USER ===========================================
				{
					// A new account inherits the creator's DomainName and is marked
					// email-confirmed. The typed text in PasswordHash is passed to CreateAsync as
					// the password.
					user = new ApplicationUser()
					{
						UserName = objUser.UserName,
						Email = objUser.Email,
						EmailConfirmed = true,
						DomainName = CurrentApplicationUser.DomainName
					};

					var result = await _UserManager.CreateAsync(user, objUser.PasswordHash);
					if (!result.Succeeded)
					{
						if (result.Errors.FirstOrDefault() != null)
						{
							strError = result.Errors.FirstOrDefault().Description;
							return;
						}
						else
						{
							strError = "Create error";
							return;
						}
					}
					// ADD ROLES
					if (CurrentUserRole == ADMINISTRATION_ROLE) {
						// CurrentUserRole holds a single value, so at most one of these three
						// additions runs. "Viewer" runs none.
						await _UserManager.AddToRoleAsync(user, ADMINISTRATION_ROLE);
					}
					if (CurrentUserRole == MANAGER_ROLE) {
						await _UserManager.AddToRoleAsync(user, MANAGER_ROLE);
					} 
					if (CurrentUserRole == USER_ROLE) { 
						await _UserManager.AddToRoleAsync(user, USER_ROLE);
					}
				}

				// Reached only after success. Every failure above returns early, leaving the popup
				// open with strError set.
				ShowPopup = false;
				await GetUsers();
			}
			catch (Exception ex)
			{
				// Any exception shows the message of its innermost exception in the popup.
				strError = ex.GetBaseException().Message;
			}
			
		}

		/// <summary>
		/// objUser refers to the row object itself, so popup edits appear in the table at once.
		/// They stay until GetUsers rebuilds the list.
		/// </summary>
		private async Task EditUser(ApplicationUser _ApplicationUser)
		{
			objUser = _ApplicationUser;
			ApplicationUser user = await _UserManager.FindByIdAsync(objUser.Id);

			if (user != null)
			{
				// The stored roles are checked in order of precedence: Admin, then Manager, then
				// User, and otherwise "Viewer".
				if (await _UserManager.IsInRoleAsync(user, ADMINISTRATION_ROLE)) {
					CurrentUserRole = ADMINISTRATION_ROLE;
				}
				else if (await _UserManager.IsInRoleAsync(user, MANAGER_ROLE)) {
					CurrentUserRole = MANAGER_ROLE;
				}
				else if (await _UserManager.IsInRoleAsync(user, USER_ROLE)) {
					CurrentUserRole = USER_ROLE;
				}
				else {
					CurrentUserRole = "Viewer";
				}
				
			}

			ShowPopup = true;
		}
		/// <summary>
		/// The popup closes first. The list is reloaded whether or not the account was found.
		/// </summary>
		private async Task DeleteUser()
		{
			ShowPopup = false;
			ApplicationUser user = await _UserManager.FindByIdAsync(objUser.Id);
			if (user != null)
			{
				await _UserManager.DeleteAsync(user);
			}
			await GetUsers();
		}
		/// <summary>
		/// Leaves objUser and strError unchanged. The next AddNewUser or EditUser replaces objUser.
		/// </summary>
		private void ClosePopup()
		{
			ShowPopup = false;
		}
	}
}
