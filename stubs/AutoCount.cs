// Stand-in for AutoCount, the host program that loads plug-ins: only the members that the generated
// code calls. AutoCount's own licence service here always refuses: it gives no licence info and no
// licence entity, so no product ID.
using AutoCount.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AutoCount
{
	public static class Converter
	{
		/// <returns>The value as text; null and DBNull give ""</returns>
		public static string ToString(object value)
		{
			return value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	public static class AppMessage
	{
		/// <summary>
		/// Writes the message to standard error, where AutoCount would show a message box.
		/// </summary>
		public static void ShowErrorMessage(string message)
		{
			Console.Error.WriteLine(message);
		}
	}
}

namespace AutoCount.LicenseControl
{
	public sealed class LicenseInfo
	{
		public string ProductID { get; }
	}
}

namespace AutoCount.AutoCountServer
{
	public sealed class LicenseServiceHelper
	{
		public LicenseServiceHelper(DBSetting dbSetting)
		{
		}

		/// <returns>Always null: the stand-in's licence service refuses</returns>
		public AutoCount.LicenseControl.LicenseInfo GetLicenseInfo()
		{
			return null;
		}
	}
}

namespace AutoCount.POS
{
	public sealed class LicenseConfiguration
	{
		/// <param name="licenseType">0 for POS, 1 for FnB</param>
		public LicenseConfiguration(int licenseType, DBSetting dbSetting)
		{
		}

		/// <summary>
		/// Always null: the stand-in's licence service refuses.
		/// </summary>
		public LicenseEntity LicenseEntity => null;
	}

	public sealed class LicenseEntity
	{
		private readonly string _fullProductID;

		public LicenseEntity(string fullProductID)
		{
			_fullProductID = fullProductID;
		}

		public string GetDisplayFullProductID()
		{
			return _fullProductID;
		}
	}
}

namespace AutoCount.Scripting
{
	/// <summary>
	/// One per account book. Keeps the types registered under each script name, and lets the host
	/// raise a handler on them.
	/// </summary>
	public sealed class ScriptManager
	{
		private static readonly ConditionalWeakTable<DBSetting, ScriptManager> s_managers = new ConditionalWeakTable<DBSetting, ScriptManager>();

		private readonly Dictionary<string, List<Type>> _types = new Dictionary<string, List<Type>>();

		public static ScriptManager GetOrCreate(DBSetting dbSetting)
		{
			return s_managers.GetValue(dbSetting, _ => new ScriptManager());
		}

		public void RegisterByType(string scriptName, Type type)
		{
			if (!_types.TryGetValue(scriptName, out var types))
				_types.Add(scriptName, types = new List<Type>());
			types.Add(type);
		}

		/// <summary>
		/// Calls the public static method named handlerName of each type registered under
		/// scriptName, e.g. OnInitializeDBSetting(DBSetting) of the Startup scripts.
		/// </summary>
		public void Raise(string scriptName, string handlerName, params object[] args)
		{
			if (!_types.TryGetValue(scriptName, out var types))
				return;
			foreach (var type in types)
				type.GetMethod(handlerName, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, args);
		}
	}
}

namespace AutoCount.PlugIn
{
	/// <summary>
	/// Tags a plug-in's menu.
	/// </summary>
	public sealed class PlugInInfo
	{
		public Guid Guid { get; set; }
	}

	/// <summary>
	/// Tags a menu button with the form that it opens.
	/// </summary>
	public sealed class MenuItem
	{
		public Type ReferenceType { get; set; }
	}
}
