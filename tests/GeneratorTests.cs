/*
 * Runs the two incremental generators the way the compiler does, on an empty compilation, so their
 * output depends only on build properties. It checks which files they emit and which diagnostics
 * they report. Run turns each (name, value) pair into a global analyzer-config option.
 * BuildProperties then serves those same options for every tree and every additional file, and
 * Options looks each key up in a dictionary.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PELSANIA.LicensingControl.Generator.Tests;

public class GeneratorTests
{
	/// <summary>
	/// With RootNamespace alone and no project flag, neither generator path produces a tree or a
	/// diagnostic.
	/// </summary>
	[Fact]
	public void NoFlagGeneratesNothing()
	{
		var result = Run(new LicenseHelperGenerator(), ("RootNamespace", "My.Plugin"));

		Assert.Empty(result.GeneratedTrees);
		Assert.Empty(result.Diagnostics);
	}

	/// <summary>
	/// Each flag alone gives exactly one LicenseHelper.g.cs, placed in the RootNamespace and
	/// holding that product's way of getting the product ID.
	/// </summary>
	[Theory]
	[InlineData("IsAccountingProject", "new LicenseServiceHelper(dbSetting)")]
	[InlineData("IsPOSProject", "new LicenseConfiguration(0, dbSetting)")]
	[InlineData("IsFnBProject", "new LicenseConfiguration(1, dbSetting)")]
	public void EachFlagGeneratesItsHelperInTheRootNamespace(string flag, string productIdCode)
	{
		var result = Run(new LicenseHelperGenerator(), ("RootNamespace", "My.Plugin"), (flag, "True"));

		var tree = Assert.Single(result.GeneratedTrees);
		Assert.EndsWith("LicenseHelper.g.cs", tree.FilePath);
		Assert.Contains("namespace My.Plugin", tree.ToString());
		Assert.Contains(productIdCode, tree.ToString());
		// The tree's own diagnostics are parse errors in the emitted text, which are separate from
		// the diagnostics the generator reports.
		Assert.Empty(tree.GetDiagnostics());
		Assert.Empty(result.Diagnostics);
	}

	/// <summary>
	/// The lower-ranked flag is passed first, so the outcome cannot come from property order.
	/// Accounting wins over POS and POS wins over FnB. LIC001 names both flags, higher first, along
	/// with the chosen variant in quotes, and one helper is still emitted.
	/// </summary>
	[Theory]
	[InlineData("IsAccountingProject", "IsPOSProject", "Accounting", "new LicenseServiceHelper(dbSetting)")]
	[InlineData("IsPOSProject", "IsFnBProject", "POS", "new LicenseConfiguration(0, dbSetting)")]
	public void TwoFlagsWarnAndFollowThePrecedence(string first, string second, string variant, string productIdCode)
	{
		var result = Run(new LicenseHelperGenerator(), ("RootNamespace", "My.Plugin"), (second, "true"), (first, "true"));

		var warning = Assert.Single(result.Diagnostics);
		Assert.Equal("LIC001", warning.Id);
		Assert.Contains($"({first}, {second})", warning.GetMessage());
		Assert.Contains($"'{variant}'", warning.GetMessage());
		Assert.Contains(productIdCode, Assert.Single(result.GeneratedTrees).ToString());
	}

	[Fact]
	public void NoRootNamespaceWarnsAndFallsBack()
	{
		var result = Run(new LicenseHelperGenerator(), ("IsFnBProject", "true"));

		Assert.Equal("LIC002", Assert.Single(result.Diagnostics).Id);
		// The \r is dropped so the check holds with either line ending; the fallback namespace is
		// PELSANIA.LicensingControl.
		Assert.Contains("namespace PELSANIA.LicensingControl\n", Assert.Single(result.GeneratedTrees).ToString().Replace("\r", ""));
	}

	/// <summary>
	/// The module script appears only when both properties equal true ignoring case, so "True" and
	/// "TRUE" pass while "yes" or a missing property emit nothing. No case reports a diagnostic.
	/// </summary>
	[Theory]
	[InlineData("True", "TRUE", true)]
	[InlineData("true", null, false)]
	[InlineData(null, "true", false)]
	[InlineData("true", "yes", false)]
	public void ModuleScriptNeedsAccountingAndGenerateModuleAttribute(string accounting, string module, bool generated)
	{
		var properties = new List<(string, string)> { ("RootNamespace", "My.Plugin") };
		if (accounting != null)
			properties.Add(("IsAccountingProject", accounting));
		if (module != null)
			properties.Add(("GenerateModuleAttribute", module));

		var result = Run(new WinFormHelperGenerator(), properties.ToArray());

		Assert.Equal(generated ? new[] { "RequireModuleScript.g.cs" } : new string[0],
			result.GeneratedTrees.Select(tree => System.IO.Path.GetFileName(tree.FilePath)));
		Assert.Empty(result.Diagnostics);
	}

	/// <summary>
	/// Runs one generator as the compiler does, with the given build properties as global
	/// analyzer-config options (build_property.NAME).
	/// </summary>
	internal static GeneratorDriverRunResult Run(IIncrementalGenerator generator, params (string Name, string Value)[] properties)
	{
		// Keys get the build_property. prefix under which generators read MSBuild properties, e.g.
		// RootNamespace becomes build_property.RootNamespace.
		var options = new BuildProperties(properties.ToDictionary(p => "build_property." + p.Name, p => p.Value));
		return CSharpGeneratorDriver
			.Create(new[] { generator.AsSourceGenerator() }, optionsProvider: options)
			.RunGenerators(CSharpCompilation.Create("Plugin"))
			.GetRunResult();
	}

	private sealed class BuildProperties : AnalyzerConfigOptionsProvider
	{
		public BuildProperties(Dictionary<string, string> values) => GlobalOptions = new Options(values);

		public override AnalyzerConfigOptions GlobalOptions { get; }

		public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => GlobalOptions;

		public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => GlobalOptions;
	}

	/// <summary>
	/// An absent key makes TryGetValue return false, which is how a test leaves a property unset.
	/// </summary>
	private sealed class Options(Dictionary<string, string> values) : AnalyzerConfigOptions
	{
		public override bool TryGetValue(string key, out string value) => values.TryGetValue(key, out value);
	}
}
