/*
 * Calls the LicenseHelper that the generator wrote into this project against AutoCount.Data and
 * the licensing types built here. Their licence server always refuses, and their Verify rejects
 * any non-empty licence text. Each test uses a fresh in-memory DBSetting, so no state carries over
 * between tests. The last test recompiles the generated source on its own to prove it builds.
 */
using AutoCount.Data;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PELSANIA.LicensingControl.Generator.Tests;

/// <summary>
/// Calls the LicenseHelper that the generator wrote into this project, as a plug-in does, on the
/// stand-ins of stubs/ (whose licence server always refuses).
/// </summary>
public class LicenseHelperTests
{
	/// <summary>
	/// The inserted row carries this GUID, and the helper must look up by the same value for
	/// verification to reach the stored licence.
	/// </summary>
	private static readonly Guid s_pluginGuid = new("6f1c7d1e-52a4-4bb0-9f5e-0d8f3a2c9b41");

	[Fact]
	public void VerifyLicenseThrowsOnArgumentErrors()
	{
		// A null payload throws ArgumentNullException, while a payload lacking DBSetting or
		// PluginGuid throws InvalidOperationException.
		Assert.Throws<ArgumentNullException>(() => LicenseHelper.VerifyLicense(null));
		Assert.Throws<InvalidOperationException>(() => LicenseHelper.VerifyLicense(new VerifyLicensePayload { PluginGuid = s_pluginGuid }));
		Assert.Throws<InvalidOperationException>(() => LicenseHelper.VerifyLicense(new VerifyLicensePayload { DBSetting = new DBSetting() }));
	}

	[Fact]
	public void NewAccountBookIsNotRegistered()
	{
		// With no stored licence the result is "Not registered", and the static IsVerified stays
		// false.
		var result = LicenseHelper.VerifyLicense(new VerifyLicensePayload { DBSetting = new DBSetting(), PluginGuid = s_pluginGuid });

		Assert.False(result.IsVerified);
		Assert.Equal("Not registered", result.ErrorMessage);
		Assert.False(LicenseHelper.IsVerified);
	}

	[Theory]
	[InlineData("ABCD-1234", "The license server refused the activation code.")]
	[InlineData(null, "The license signature is invalid.")]
	public void StoredLicenseFailingLocallyIsRefreshedOnlineOnlyWithItsCode(string activationCode, string message)
	{
		var dbSetting = new DBSetting();
		// Besides returning "", this call leaves PELSANIA_Licenses in place. The INSERT below
		// would otherwise fail with "Invalid object name".
		Assert.Equal("", LicenseHelper.GetActivationCode(dbSetting, s_pluginGuid));
		dbSetting.ExecuteNonQuery(
			"INSERT INTO dbo.PELSANIA_Licenses (Guid, Value, ActivationCode) VALUES(?, ?, ?)",
			s_pluginGuid, "a licence that no key signed", activationCode);

		// With a code, the local signature failure is followed by an online attempt whose refusal
		// becomes the error. With NULL, no attempt is made and the signature message stays.
		var result = LicenseHelper.VerifyLicense(new VerifyLicensePayload { DBSetting = dbSetting, PluginGuid = s_pluginGuid });

		Assert.False(result.IsVerified);
		Assert.Equal(message, result.ErrorMessage);
		Assert.False(LicenseHelper.IsVerified);
		// A NULL code reads back as "", and a failed refresh leaves the stored code unchanged.
		Assert.Equal(activationCode ?? "", LicenseHelper.GetActivationCode(dbSetting, s_pluginGuid));
	}

	[Fact]
	public async Task RegisterLicenseAsyncReturnsTheRefusalAndStoresNothing()
	{
		var dbSetting = new DBSetting();
		// A payload without ActivationCode throws instead of returning a result.
		await Assert.ThrowsAsync<InvalidOperationException>(() =>
			LicenseHelper.RegisterLicenseAsync(new RegisterLicensePayload { DBSetting = dbSetting, PluginGuid = s_pluginGuid }));

		// The server's refusal comes back as a result carrying its message and a null License, not
		// as an exception.
		var result = await LicenseHelper.RegisterLicenseAsync(
			new RegisterLicensePayload { DBSetting = dbSetting, PluginGuid = s_pluginGuid, ActivationCode = "ABCD-1234" });

		Assert.False(result.IsRegistered);
		Assert.Equal("The license server refused the activation code.", result.ErrorMessage);
		Assert.Null(result.License);
		Assert.Equal("", LicenseHelper.GetActivationCode(dbSetting, s_pluginGuid));
	}

	/// <summary>The members of System.Windows.Forms that the module script calls, which net10.0 lacks here.</summary>
	private const string WinFormsOutline = @"namespace System.Windows.Forms {
		public class Form { public event EventHandler FormClosed { add { } remove { } } }
		public class FormCollection { public Form this[int index] => null; public Form this[string name] => null; }
		public static class Application { public static FormCollection OpenForms => null; } }";

	/// <summary>
	/// The module script is emitted only for the Accounting flag. WinFormsOutline supplies just the
	/// Forms members it calls, and no global usings are added, so the generated code must name
	/// every namespace itself.
	/// </summary>
	[Theory]
	[InlineData("IsPOSProject")]
	[InlineData("IsFnBProject")]
	[InlineData("IsAccountingProject")]
	public void GeneratedSourceCompilesAgainstTheStubsWithoutImplicitUsings(string flag)
	{
		var properties = new[] { ("RootNamespace", "My.Plugin"), (flag, "true"), ("GenerateModuleAttribute", "true") };
		var trees = GeneratorTests.Run(new LicenseHelperGenerator(), properties).GeneratedTrees
			.Concat(GeneratorTests.Run(new WinFormHelperGenerator(), properties).GeneratedTrees)
			.Append(CSharpSyntaxTree.ParseText(WinFormsOutline));
		// The runtime's platform assemblies plus the assembly defining DBSetting are the
		// references; Distinct keeps a path from being referenced twice.
		var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
			.Append(typeof(DBSetting).Assembly.Location)
			.Distinct()
			.Select(path => MetadataReference.CreateFromFile(path));

		var compilation = CSharpCompilation.Create("Plugin", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

		// Only errors fail the test, so warnings in the generated source are allowed.
		Assert.Empty(compilation.GetDiagnostics().Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error));
	}
}
