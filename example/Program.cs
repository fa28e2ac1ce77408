using AutoCount.Data;
using AutoCount.PlugIn;
using AutoCount.Scripting;
using DevExpress.XtraBars;
using System;
using System.Windows.Forms;

namespace Example
{
	/// <summary>
	/// A plug-in's calls of the generated code, and AutoCount's part around them: the account book,
	/// a login form while the Startup scripts are raised, then FormMain with the plug-in's menu.
	/// </summary>
	internal static class Program
	{
		internal static readonly Guid PluginGuid = new Guid("6f1c7d1e-52a4-4bb0-9f5e-0d8f3a2c9b41");

		/// <param name="args">Activation codes to register</param>
		[STAThread]
		private static void Main(string[] args)
		{
			var dbSetting = new DBSetting();
			RequireModuleScript.Register(dbSetting, PluginGuid);

			var verifyResult = LicenseHelper.VerifyLicense(new VerifyLicensePayload { DBSetting = dbSetting, PluginGuid = PluginGuid });
			Console.WriteLine($"VerifyLicense: IsVerified={verifyResult.IsVerified}, ErrorMessage={verifyResult.ErrorMessage}");

			foreach (var activationCode in args)
			{
				var payload = new RegisterLicensePayload { DBSetting = dbSetting, PluginGuid = PluginGuid, ActivationCode = activationCode };
				try
				{
					var registerResult = LicenseHelper.RegisterLicenseAsync(payload).GetAwaiter().GetResult();
					Console.WriteLine($"RegisterLicenseAsync(\"{activationCode}\"): IsRegistered={registerResult.IsRegistered}, ErrorMessage={registerResult.ErrorMessage}");
				}
				catch (InvalidOperationException ex)
				{
					Console.WriteLine($"RegisterLicenseAsync(\"{activationCode}\"): {ex.Message}");
				}
			}

			Console.WriteLine("GetActivationCode: " + LicenseHelper.GetActivationCode(dbSetting, PluginGuid));

			// AutoCount's start-up: the Startup scripts are raised while the login form is the open
			// form; when it closes, FormMain takes its place until it is closed
			var login = new Form { Text = "Login" };
			var context = new ApplicationContext(login);
			login.Shown += (sender, e) =>
			{
				ScriptManager.GetOrCreate(dbSetting).Raise("Startup", nameof(RequireModuleScript.OnInitializeDBSetting), dbSetting);
				login.Close();
			};
			login.FormClosed += (sender, e) =>
			{
				context.MainForm = new FormMain();
				context.MainForm.Show();
			};
			Application.Run(context);
		}
	}

	/// <summary>
	/// AutoCount's main form: its menu holds the plug-in's entries in the field that the module
	/// script reads.
	/// </summary>
	internal sealed class FormMain : Form
	{
		private readonly BarManager myBarManager = new BarManager { MainMenu = new Bar() };

		public FormMain()
		{
			Name = "FormMain";
			Text = "FormMain";

			var pluginMenu = new BarSubItem { Tag = new PlugInInfo { Guid = Program.PluginGuid } };
			var reportButton = new BarButtonItem { Tag = new AutoCount.PlugIn.MenuItem { ReferenceType = typeof(SalesReportForm) } };
			pluginMenu.ItemLinks.Add(new BarItemLink { Item = reportButton });
			myBarManager.MainMenu.ItemLinks.Add(new BarItemLink { Item = pluginMenu });
		}
	}

	/// <summary>
	/// The plug-in's form, whose menu entry the licence's modules decide.
	/// </summary>
	[RequireModule("Sales")]
	internal sealed class SalesReportForm : Form
	{
	}
}
