/*
 * Incremental Roslyn source generator that emits one file, declaring a RequireModuleAttribute and
 * a RequireModuleScript in the project's root namespace, when a project sets both the
 * IsAccountingProject and GenerateModuleAttribute MSBuild properties to true. Initialize turns the
 * analyzer options into a value-compared record, and the output step passes its namespace to
 * BuildModuleSource, which wraps the two template constants in a using block and a namespace. In
 * the generated code, Register must run first to store the plugin GUID and register the script for
 * startup. The startup hook then waits for the main form, verifies the license and hides plugin
 * menu buttons whose referenced type requires modules the license lacks.
 */
using Microsoft.CodeAnalysis;
using System;
using System.Text;

namespace PELSANIA.LicensingControl.Generator;

/// <summary>
/// Marked with Generator and implementing IIncrementalGenerator, so the compiler discovers the
/// class and calls Initialize to build a pipeline whose output step reruns only when its inputs
/// change.
/// </summary>
[Generator]
internal sealed class WinFormHelperGenerator : IIncrementalGenerator
{
	/// <summary>
	/// Module names are later compared case-insensitively against the license's modules: for
	/// ModuleNames {"Sales","Stock"} and a license holding only "sales", the default any-mode shows
	/// the entry, while RequireAllModules = true hides it. Constructing the attribute with no names
	/// leaves an empty array, which the script treats as no restriction.
	/// </summary>
	internal const string MODULE_ATTRIBUTE = @"
	/// <summary>
	/// Specifies the module names associated with a class to control the
	/// visibility of one or more plugin bar menu entries.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false)]
	internal sealed class RequireModuleAttribute : System.Attribute
	{
		/// <summary>
		/// Gets or sets the names of the modules.
		/// </summary>
		/// <remarks>
		/// These names are matched against the module available in the current
		/// license to determine whether the associated plugin bar menu entry is displayed.
		/// </remarks>
		public string[] ModuleNames { get; set; } = System.Array.Empty<string>();

		/// <summary>
		/// Gets or sets a value indicating whether all module names are required to match.
		/// </summary>
		/// <remarks>
		/// <para>
		/// <see langword=""true""/> if every value in <see cref=""ModuleNames""/> must
		/// exist in the current license for the associated plugin bar menu entry to be
		/// displayed.
		/// </para>
		/// <para>
		/// <see langword=""false""/> if the presence of any one of the specified extension
		/// names is sufficient.
		/// </para>
		/// </remarks>
		public bool RequireAllModules { get; set; } = false;

		public RequireModuleAttribute(params string[] moduleNames)
		{
			ModuleNames = moduleNames;
		}
	}";

	/// <summary>
	/// OnInitializeDBSetting does nothing until Register has stored the static plugin GUID. Work is
	/// deferred until the first open form closes; PopulateForm then polls every 100 ms, without a
	/// limit, for a form named FormMain, and leaves the menus untouched if verification fails or
	/// the license lists no modules. Only top-level submenus tagged with this plugin's PlugInInfo
	/// are walked: ProcessPluginMenus recurses depth first and hides a submenu once none of its
	/// links stay visible. Buttons are only ever hidden, so visibility turned off elsewhere is
	/// kept, and errors are shown through AppMessage.ShowErrorMessage rather than escaping the
	/// async void method.
	/// </summary>
	private const string MODULE_LOGIC = @"
    /// <summary>
    /// Registers and implements the script that evaluates
    /// <see cref=""RequireModuleAttribute""/> and updates plugin bar menu
    /// visibility based on the extensions available in the current license.
    /// </summary>
    internal sealed class RequireModuleScript
    {
        private static Guid s_pluginGuid = Guid.Empty;

        /// <summary>
        /// Registers the required extension script
        /// </summary>
        /// <param name=""dbSetting"">AutoCount DBSetting</param>
        /// <param name=""pluginGuid"">Plugin guid</param>
        public static void Register(DBSetting dbSetting, Guid pluginGuid)
        {
            s_pluginGuid = pluginGuid;
            ScriptManager.GetOrCreate(dbSetting).RegisterByType(""Startup"", typeof(RequireModuleScript));
        }

        /// <summary>
        /// DO NOT USE
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static void OnInitializeDBSetting(DBSetting dbSetting)
        {
            if(s_pluginGuid == Guid.Empty)
            {
                return;
            }

			var form = Application.OpenForms[0];
			form.FormClosed += (s, e) => PopulateForm(dbSetting);
        }

        private static async void PopulateForm(DBSetting dbSetting)
        {
            try
            {
				while(Application.OpenForms[""FormMain""] == null)
				{
					// wait for 100ms before proceeding
					await Task.Delay(100);
				}

				var mainForm = Application.OpenForms[""FormMain""];
				var result = LicenseHelper.VerifyLicense(new VerifyLicensePayload
				{
					DBSetting = dbSetting,
					PluginGuid = s_pluginGuid
				});

				// Do nothing if doesn't verify
				if (!result.IsVerified)
				{
					return;
				}

				var licensedModules = new HashSet<string>(
					result.License.Modules,
					StringComparer.OrdinalIgnoreCase);

				if(licensedModules.Count == 0)
				{
					return;
				}

				var barManagerField = mainForm.GetType()
					.GetField(""myBarManager"", BindingFlags.Instance | BindingFlags.NonPublic);
				var menuManager = barManagerField.GetValue(mainForm) as BarManager;
				if (menuManager == null || !(menuManager.MainMenu is Bar menuBar))
				{
					return;
				}

				foreach (BarItemLink link in menuBar.ItemLinks)
				{
					if (!(link.Item is BarSubItem subItem)
						|| !(subItem.Tag is AutoCount.PlugIn.PlugInInfo pluginInfo)
						|| pluginInfo.Guid != s_pluginGuid)
					{
						continue;
					}

					var hasVisibleChild = ProcessPluginMenus(subItem, licensedModules);
					// Hide the parent if none of the children is visible
					if (!hasVisibleChild)
					{
						// We do not hide the main link item, as it will
						// also hide the entry to the plugin (Like the plugin
						// never been installed)
						subItem.Visibility = BarItemVisibility.Never;
					}
				}
            }
            catch (Exception ex)
            {
                AppMessage.ShowErrorMessage(ex.Message);
            }
        }

		private static bool ProcessPluginMenus(BarSubItem parent, HashSet<string> licensedModules)
		{
			var hasVisibleChild = false;

			foreach (BarItemLink link in parent.ItemLinks)
			{
				if (link.Item is BarSubItem barSubItem)
				{
					var areChildrenVisible = ProcessPluginMenus(barSubItem, licensedModules);
					// Hide the parent if none of the children is visible
					if (!areChildrenVisible)
					{
						link.Visible = false;
						barSubItem.Visibility = BarItemVisibility.Never;
					}
					else
					{
						hasVisibleChild = true;
					}
				}
				else
				{
					if (!(link.Item is BarButtonItem button)
						|| !(button.Tag is AutoCount.PlugIn.MenuItem menuItem)
						|| menuItem.ReferenceType == null)
					{
						continue;
					}

					var foundAttribute = menuItem
						.ReferenceType
						.GetCustomAttribute<RequireModuleAttribute>();

					if (foundAttribute == null)
					{
						continue;
					}

					var modules = foundAttribute.ModuleNames;
					if (modules.Length == 0)
					{
						continue;
					}

					var isVisible = foundAttribute.RequireAllModules
						? modules.All(licensedModules.Contains)
						: modules.Any(licensedModules.Contains);

					// Only hide the button if not visible
					// We start with the reverse way, so it does not 
					// break the access-right-driven visibility control
					if (!isVisible)
					{
						Hide(link, button);
					}
				}
			}

			return hasVisibleChild || parent.ItemLinks.Cast<BarItemLink>().Any(link => link.Visible);
		}

		private static void Hide(BarItemLink item, BarButtonItem button)
		{
			item.Visible = false;
			button.Visibility = BarItemVisibility.Never;
		}
    }";

	/// <summary>
	/// Initializes the incremental source generator for this compilation.
	/// </summary>
	/// <param name="context">Incremental generator initialization context.</param>
	public void Initialize(IncrementalGeneratorInitializationContext context)
	{
		// Read the build switches needed to decide whether the source should be generated.
		var optionsProvider = context.AnalyzerConfigOptionsProvider
			.Select((config, _) =>
			{
				// Only generate the helper for projects explicitly marked as accounting plugins.
				var isAccountingProject = config.GlobalOptions
					.TryGetValue(
						"build_property.IsAccountingProject",
						out var value)
					&& value.Equals("true", StringComparison.OrdinalIgnoreCase);

				// Only generate the module attribute/script when explicitly enabled.
				var shouldGenerateModule = config.GlobalOptions
					.TryGetValue(
						"build_property.GenerateModuleAttribute",
						out var moduleValue)
					&& moduleValue.Equals("true", StringComparison.OrdinalIgnoreCase);

				// Resolve the target namespace of the generated code from MSBuild properties.
				if (!config.GlobalOptions
					.TryGetValue("build_property.RootNamespace", out var ns))
				{
					// Fallback namespace for projects that define no RootNamespace.
					ns = "PELSANIA.LicensingControl";
				}

				// Anonymous types compare by value, so the incremental pipeline skips re-emitting
				// when all three values are unchanged.
				return new
				{
					IsAccountingProject = isAccountingProject,
					ShouldGenerateModule = shouldGenerateModule,
					Namespace = ns,
				};
			});

		// Emit the combined source when the current project and options require it.
		context.RegisterSourceOutput(optionsProvider, (spc, config) =>
		{
			// Both switches are required; a project that sets only one of them gets neither the
			// attribute nor the script.
			if (!config.IsAccountingProject
				|| !config.ShouldGenerateModule)
			{
				return;
			}

			// Build the final C# source and register it as generated output.
			var source = BuildModuleSource(config.Namespace);
			// The hint name is fixed, so each compilation receives exactly one such file.
			spc.AddSource("RequireModuleScript.g.cs", source);
		});
	}

	/// <summary>
	/// Builds the generated source that contains both the attribute and the startup-script logic.
	/// </summary>
	/// <param name="namespace">Namespace used by the generated declarations.</param>
	/// <returns>Complete C# source text generated for the target project.</returns>
	private static string BuildModuleSource(string @namespace)
	{
		var source = new StringBuilder();
		// These usings must cover every type the template constants name, such as the WinForms
		// Application, the DevExpress bar classes, reflection BindingFlags, HashSet and the LINQ
		// All, Any and Cast calls, so the target project must also reference those assemblies.
		source.AppendLine(@"
using PELSANIA.LicensingControl;
using AutoCount;
using AutoCount.Data;
using AutoCount.Scripting;
using DevExpress.XtraBars;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
");

		source.AppendLine($"namespace {@namespace}");
		// Append adds no newline here, but the attribute template begins with one, so the brace
		// still ends up on its own line.
		source.Append('{');

		// Add RequireModule attribute first
		source.AppendLine(MODULE_ATTRIBUTE);

		// Next, injects the RequireModuleScript logic
		source.AppendLine(MODULE_LOGIC);

		// Close namespace
		source.AppendLine("}");

		// The result is a single compilation unit: the usings, then one namespace holding the
		// attribute and then the script class.
		return source.ToString();
	}
}
