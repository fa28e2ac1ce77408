/*
 * An incremental Roslyn source generator that reads three project-type flags and the root
 * namespace from the build's global analyzer options, then emits one file, LicenseHelper.g.cs.
 * That file holds a static LicenseHelper class and its payload and result classes, built by
 * joining shared string fragments in a fixed order. Only the usings and GetProductId differ
 * between the accounting, POS and FnB variants. The generated helper keeps the last verified
 * license in one static snapshot field. VerifyLicense sets or clears that field,
 * RegisterLicenseAsync stores the license row without touching it, and nothing is emitted when no
 * flag is true.
 */
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Text;

namespace PELSANIA.LicensingControl.Generator
{
    /// <summary>
    /// The attribute is what makes Roslyn discover and run this class; the class itself keeps no
    /// state, so Initialize only wires up the pipeline.
    /// </summary>
    [Generator]
    internal sealed class LicenseHelperGenerator : IIncrementalGenerator
    {
		/// <summary>
		/// Every constant below is a verbatim literal spliced into generated code, so each doubled
		/// quote in them becomes one quote in the output. This fragment declares the snapshot
		/// holder and the two accessors that read s_verifiedState. Only ResetLicenseStatus and
		/// SetVerifiedLicense assign that field, and a null field means not verified, in which case
		/// License yields null.
		/// </summary>
		private const string INTERNAL_PROPERTIES = @"
		private sealed class LicenseState
		{
			internal LicenseState(License license)
			{
				License = license;
			}

			internal License License { get; }
		}

		/// <summary>
		/// A flag to determine if the <see cref=""License"" /> has been verified
		/// </summary>
		internal static bool IsVerified => s_verifiedState != null;

		/// <summary>
		///	Verified license object. <see langword=""null"" /> if <see cref=""IsVerified"" /> is <see langword=""false"" />
		/// </summary>
		internal static License License => s_verifiedState == null ? null! : s_verifiedState.License;

		// Immutable snapshot swapped atomically so concurrent readers always observe
		// a consistent (IsVerified, License) pair
		private static volatile LicenseState s_verifiedState = null!;

	";

		/// <summary>
		/// Creates dbo.PELSANIA_Licenses only when it is absent, so it is safe to call before every read
		/// or write. Guid is the primary key, which gives at most one license row per plugin.
		/// </summary>
		private const string INITIALIZE_DATABASE = @"
        private static void InitializeDatabase(DBSetting dbSetting)
        {
            dbSetting.ExecuteNonQuery(@""
IF NOT EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_NAME = 'PELSANIA_Licenses'
        AND TABLE_SCHEMA = 'dbo'
)
BEGIN
    CREATE TABLE dbo.PELSANIA_Licenses
    (
        Guid uniqueidentifier NOT NULL,
        Value nvarchar(MAX) NULL,
        ActivationCode nvarchar(30) NULL,
		CONSTRAINT PK_PELSANIA_Licenses PRIMARY KEY CLUSTERED (Guid)
    );
END"");
        }";

		/// <summary>
		/// Generated registration flow. Argument problems throw. After that, every failure becomes
		/// a result: a LicenseException keeps its message, and any other exception gets the "A
		/// fatal error occurred!" prefix. The order is: preview the code remotely, check the
		/// preview's company against the Profile row, create the table, register remotely with the
		/// local product id, verify the envelope, run IsLicenseMatch, then upsert. A company
		/// mismatch is rejected before the table is created. This method never assigns
		/// s_verifiedState, so IsVerified changes only after a later VerifyLicense call.
		/// </summary>
		private const string REGISTER_ONLINE_LICENSE = @"
        /// <summary>
        /// Registers a license using the provided plugin GUID and activation code. <br />
        /// This method handles remote API validation and license persistence automatically,
        /// including inserting or updating the license record in the database. <br />
        /// No additional license management is typically required.
        /// </summary>
        /// <param name=""payload"">The license registration payload.</param>
        /// <returns>
        /// A <see cref=""RegisterLicenseResult""/> containing the outcome of the license registration attempt:
        /// <list type=""bullet"">
        /// <item><see cref=""RegisterLicenseResult.IsRegistered""/> is <see langword=""true""/> if the license was successfully registered; otherwise <see langword=""false""/>.</item>
        /// <item><see cref=""RegisterLicenseResult.ErrorMessage""/> contains the failure reason if registration was unsuccessful; otherwise an empty string.</item>
        /// <item><see cref=""RegisterLicenseResult.License""/> contains the registered license if the operation succeeded; otherwise <see langword=""null""/>.</item>
        /// </list>
        /// </returns>
        public static async Task<RegisterLicenseResult> RegisterLicenseAsync(RegisterLicensePayload payload)
        {
            if(payload == null)
                throw new ArgumentNullException(nameof(payload));

            if(payload.DBSetting == null)
                throw new InvalidOperationException(nameof(RegisterLicensePayload.DBSetting) + "" cannot be null"");

            if(payload.PluginGuid == Guid.Empty)
                throw new InvalidOperationException(""Plugin guid cannot be empty!"");

            if(string.IsNullOrEmpty(payload.ActivationCode))
                throw new InvalidOperationException(""Activation code cannot be empty!"");

            try
            {
                var previewLicense = await LicenseUtil.PreviewLicenseAsync(
                    payload.PluginGuid,
                    payload.ActivationCode).ConfigureAwait(false);

                // Verify remote license with current logged-in account book
                if (!IsCompanyProfileMatched(payload.DBSetting, previewLicense.CompanyName, previewLicense.CompanyAddress1))
                {
                    throw new LicenseException(""Invalid license! The license is not registered with the current account book"");
                }

                // Initialize the database (if yet to)
                InitializeDatabase(payload.DBSetting);

                var productId = GetProductId(payload.DBSetting);
                var licenseEnvelope = await LicenseUtil.RegisterLicenseAsync(
                    payload.PluginGuid,
                    payload.ActivationCode,
                    productId).ConfigureAwait(false);

                var verificationResult = LicenseUtil.Verify(licenseEnvelope);
                switch (verificationResult.Status)
                {
                    case LicenseVerificationStatus.Success:
                        break;

                    default:
                        var message = EnumDescriptor.GetVerificationStatusMessage(verificationResult.Status);
                        throw new LicenseException(message);
                }

                // The registered license must belong to this plugin, this account book, and still be valid
                var matchError = IsLicenseMatch(payload.DBSetting, payload.PluginGuid, productId, verificationResult.Data);
                if (!string.IsNullOrEmpty(matchError))
                {
                    throw new LicenseException(matchError);
                }

                var query = @""
IF EXISTS (SELECT 1 FROM dbo.PELSANIA_Licenses WHERE Guid = @Guid)
BEGIN
    UPDATE dbo.PELSANIA_Licenses SET ActivationCode = @Code, Value = @Value WHERE Guid = @Guid;
END
ELSE
BEGIN
    INSERT INTO dbo.PELSANIA_Licenses (Guid, Value, ActivationCode) VALUES(@Guid, @Value, @Code);
END"";

                payload.DBSetting.ExecuteNonQuery(command =>
                {
                    command.CommandText = query;

                    var guidParameter = command.CreateParameter();
                    guidParameter.ParameterName = ""@Guid"";
                    guidParameter.Value = payload.PluginGuid;
                    command.Parameters.Add(guidParameter);

                    var valueParameter = command.CreateParameter();
                    valueParameter.ParameterName = ""@Value"";
                    valueParameter.Value = licenseEnvelope.ToPortableFormat();
                    command.Parameters.Add(valueParameter);

                    var codeParameter = command.CreateParameter();
                    codeParameter.ParameterName = ""@Code"";
                    codeParameter.Value = payload.ActivationCode;
                    command.Parameters.Add(codeParameter);
                });

                return new RegisterLicenseResult
                {
                    IsRegistered = true,
                    ErrorMessage = string.Empty,
                    License = verificationResult.Data
                };
            }
            catch (LicenseException ex)
            {
                return new RegisterLicenseResult
                {
                    IsRegistered = false,
                    ErrorMessage = ex.Message,
                    License = null
                };
            }
            catch (Exception ex)
            {
                return new RegisterLicenseResult
                {
                    IsRegistered = false,
                    ErrorMessage = ""A fatal error occurred!\n"" + ex.Message,
                    License = null
                };
            }
        }
";

		/// <summary>
		/// Generated verification flow. If no row exists for the GUID, the result is "Not
		/// registered". A stored envelope that verifies and matches is accepted without any network
		/// call. One that verifies but fails IsLicenseMatch is rejected with no online retry. Only
		/// a failed local verification goes online, and only when an activation code is stored;
		/// otherwise the local status message is returned. Example: if local verification of the
		/// stored envelope fails, the server is asked, the new envelope is checked, it is written
		/// back only if its portable text differs, and it becomes the verified snapshot. Every
		/// failure path calls ResetLicenseStatus, so a failed check clears any earlier success.
		/// </summary>
		private const string VERIFY_ONLINE_LICENSE = @"
        /// <summary>
        /// Validates the existing license for the specified plugin GUID. <br />
        /// Automatically handles license table creation, license validation,
        /// and expiration checks internally. <br />
        /// In most cases, no additional license management is required.
        /// </summary>
        /// <param name=""payload"">The license verification payload.</param>
        /// <returns>
        /// A <see cref=""VerifyLicenseResult""/> containing:
        /// <list type=""bullet"">
        /// <item><see cref=""VerifyLicenseResult.IsVerified""/> indicating whether the license verification succeeded.</item>
        /// <item><see cref=""VerifyLicenseResult.ErrorMessage""/> containing the failure reason if verification failed.</item>
        /// <item><see cref=""VerifyLicenseResult.License""/> containing the verified license information when successful.</item>
        /// </list>
        /// </returns>
        /// <remarks>
        /// Operational failures (database, network, invalid data) are reported via the result;
        /// only invalid arguments throw. <br />
        /// If local verification of the stored license fails, an online refresh is attempted using
        /// the stored activation code, and the stored copy is replaced when the server returns
        /// a valid license.
        /// </remarks>
        public static VerifyLicenseResult VerifyLicense(VerifyLicensePayload payload)
        {
			if(payload == null)
				throw new ArgumentNullException(nameof(payload));

			if(payload.DBSetting == null)
                throw new InvalidOperationException(nameof(VerifyLicensePayload.DBSetting) + "" cannot be null"");

			if(payload.PluginGuid == Guid.Empty)
                throw new InvalidOperationException(""Plugin guid cannot be empty!"");

			var dbSetting = payload.DBSetting;
            var result = new VerifyLicenseResult();

            try
            {
                InitializeDatabase(dbSetting);

                var pluginGuid = payload.PluginGuid;
                var licenseObj = dbSetting.GetFirstDataRow(""SELECT TOP 1 Guid, Value, ActivationCode FROM dbo.PELSANIA_Licenses WHERE Guid = ?;"", pluginGuid);

                if (licenseObj == null)
                {
                    ResetLicenseStatus();

                    result.ErrorMessage = ""Not registered"";
                    return result;
                }

                var envelopeString = AutoCount.Converter.ToString(licenseObj[""Value""]);
                // Local verification
                var verificationResult = LicenseUtil.Verify(envelopeString);
                var localError = string.Empty;

                switch (verificationResult.Status)
                {
                    case LicenseVerificationStatus.Success:
                        var localProductId = GetProductId(dbSetting);
                        result.ErrorMessage = IsLicenseMatch(dbSetting, pluginGuid, localProductId, verificationResult.Data);
                        if (!string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            ResetLicenseStatus();

                            return result;
                        }

						SetVerifiedLicense(verificationResult.Data);

                        result.License = verificationResult.Data;
                        result.IsVerified = true;

                        return result;

                    default:
                        localError = EnumDescriptor.GetVerificationStatusMessage(verificationResult.Status);
                        // Continue for network verification
                        break;
                }

                var activationCode = AutoCount.Converter.ToString(licenseObj[""ActivationCode""]);
                if (string.IsNullOrEmpty(activationCode))
                {
                    ResetLicenseStatus();

                    result.ErrorMessage = localError;
                    return result;
                }

                var productId = GetProductId(dbSetting);
                RemoteLicenseResult remoteResult;

				try 
				{
					// AutoCount's default method does not have async version
					// So we are forced to make the http request ""synchronous""
					remoteResult = Task.Run(() => LicenseUtil.RetrieveOnlineLicenseAsync(activationCode, productId))
						.GetAwaiter()
						.GetResult();
				}
				catch (Exception)
				{
					ResetLicenseStatus();

					result.ErrorMessage = ""Failed to contact the license server. Please try again later."";
					return result;
				}

				if (remoteResult?.Status != RemoteLicenseStatus.Success)
				{
					ResetLicenseStatus();

					result.ErrorMessage = EnumDescriptor
						.GetRemoteLicenseStatusMessage(remoteResult?.Status ?? RemoteLicenseStatus.Unknown);

					return result;
				}

                verificationResult = LicenseUtil.Verify(remoteResult.Data);
                switch (verificationResult.Status)
                {
                    case LicenseVerificationStatus.Success:
                        result.ErrorMessage = IsLicenseMatch(dbSetting, pluginGuid, productId, verificationResult.Data);
                        if (!string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            ResetLicenseStatus();

                            return result;
                        }

                        // Saving the envelope into database
                        var portable = remoteResult.Data.ToPortableFormat();
                        if (!string.Equals(portable, envelopeString, StringComparison.Ordinal))
                        {
                            dbSetting.ExecuteNonQuery(
                                ""UPDATE dbo.PELSANIA_Licenses SET Value = ? WHERE Guid = ?"",
                                portable,
                                pluginGuid);
                        }

						SetVerifiedLicense(verificationResult.Data);

                        result.License = verificationResult.Data;
                        result.IsVerified = true;

                        return result;

                    default:
						ResetLicenseStatus();

                        result.ErrorMessage = EnumDescriptor.GetVerificationStatusMessage(verificationResult.Status);
                        return result;
                }
            }
            catch (LicenseException ex)
            {
                ResetLicenseStatus();

                result.IsVerified = false;
                result.License = null!;
                result.ErrorMessage = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                ResetLicenseStatus();

                result.IsVerified = false;
                result.License = null!;
                result.ErrorMessage = ""A fatal error occurred!\n"" + ex.Message;
                return result;
            }
        }";

		/// <summary>
		/// Reads the first row of the Profile table. A missing row throws LicenseException, which
		/// the callers' catch blocks turn into the result's ErrorMessage instead of letting it
		/// escape.
		/// </summary>
		private const string GET_COMPANY_PROFILE = @"
        private static (string CompanyName, string Address1) GetCompanyProfile(
            DBSetting dbSetting)
        {
            var row = dbSetting.GetFirstDataRow(""SELECT TOP 1 CompanyName, Address1 FROM Profile;"");
            if (row == null)
                throw new LicenseException(""Unable to read the company profile from the current account book"");

            return (
                AutoCount.Converter.ToString(row[""CompanyName""]),
                AutoCount.Converter.ToString(row[""Address1""]));
        }
";

		/// <summary>
		/// Because string.Equals treats two nulls as equal, a null value on both sides counts as a
		/// match. Example: stored name " ABC Trading " against license name "abc trading" trims to
		/// "ABC Trading" and "abc trading", which match under OrdinalIgnoreCase. Both the name and
		/// the first address line must match.
		/// </summary>
		private const string COMPANY_MATCHING = @"
        /// <summary>
        /// Checks whether the given company name and address belong to the current account book.
        /// Comparison ignores case and leading/ trailing whitespace
        /// </summary>
        private static bool IsCompanyProfileMatched(
            DBSetting dbSetting,
            string companyName,
            string companyAddress1)
        {
            var companyProfile = GetCompanyProfile(dbSetting);

            return string.Equals(
                companyProfile.CompanyName?.Trim(),
                companyName?.Trim(),
                StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    companyProfile.Address1?.Trim(),
                    companyAddress1?.Trim(),
                    StringComparison.OrdinalIgnoreCase);
        }";

		/// <summary>
		/// Public, unlike the other helpers. It creates the table first so the lookup cannot fail
		/// on a database that has never stored a license, then returns the stored code for that
		/// plugin GUID through Converter.ToString.
		/// </summary>
		private const string GET_ACTIVATION_CODE = @"
		/// <summary>
		/// Get the activation code used to register the license
        /// </summary>
		/// <param name=""dbSetting"">AutoCount DBSetting</param>
		/// <param name=""pluginGuid"">Guid of the plugin</param>
		public static string GetActivationCode(DBSetting dbSetting, Guid pluginGuid)
		{
			InitializeDatabase(dbSetting);

			var activationObj = dbSetting.ExecuteScalar(
				""SELECT TOP 1 ActivationCode FROM dbo.PELSANIA_Licenses WHERE Guid = ?;"",
				pluginGuid);

			return AutoCount.Converter.ToString(activationObj);
		}
";

		/// <summary>
		/// These two methods are the only writers of s_verifiedState. Each one replaces the whole
		/// reference in a single assignment and never mutates an existing LicenseState.
		/// </summary>
		private const string RESET_LICENSE_STATUS = @"
		private static void ResetLicenseStatus()
		{
			s_verifiedState = null!;
		}

		private static void SetVerifiedLicense(License license)
		{
			s_verifiedState = new LicenseState(license);
		}
";

		/// <summary>
		/// Emitted after LicenseHelper's closing brace but inside the same namespace. The result
		/// defaults (not verified, empty message, null license) let the early returns in
		/// VerifyLicense set only ErrorMessage.
		/// </summary>
		private const string PAYLOAD_CLASS = @"
	internal sealed class VerifyLicensePayload
	{
		/// <summary>
		/// AutoCount DBSetting
		/// </summary>
		public DBSetting DBSetting { get; set; }

		/// <summary>
		/// The plugin guid to be verify against
		/// </summary>
		public Guid PluginGuid { get; set; }
	}

    internal sealed class RegisterLicensePayload
    {
		/// <summary>
		/// AutoCount DBSetting
		/// </summary>
		public DBSetting DBSetting { get; set; }

		/// <summary>
		/// Plugin guid to be registered with
		/// </summary>
		public Guid PluginGuid { get; set; }

		/// <summary>
        /// Activation code
		/// </summary>
		public string ActivationCode { get; set; } = string.Empty;
    }

    internal sealed class VerifyLicenseResult
    {
        /// <summary>
        /// Indicates whether the license was successfully verified.
        /// </summary>
        public bool IsVerified { get; set; } = false;
        /// <summary>
        /// Provides the error message if the verification failed; otherwise, an empty string.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// The license information if the verification succeeded; otherwise, <see langword=""null""/>.
        /// </summary>
        public License License { get; set; } = null;
    }

    internal sealed class RegisterLicenseResult
    {
        /// <summary>
        /// Indicates whether the license was successfully registered.
        /// </summary>
        public bool IsRegistered { get; set; } = false;
        /// <summary>
        /// Provides the error message if the registration failed; otherwise, an empty string.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// The registered license information if the operation succeeded; otherwise, <see langword=""null""/>.
        /// </summary>
        public License License { get; set; } = null;
    }";

		/// <summary>
		/// LIC001 is reported when more than one flag is true. {0} receives the comma-joined flag
		/// names and {1} the variant that was actually generated.
		/// </summary>
		private static readonly DiagnosticDescriptor s_ambiguousProjectType = new(
			id: "LIC001",
			title: "Ambiguous licensing project type",
			messageFormat: "Multiple project type flags are set ({0}); generating the '{1}' helper. Set exactly one of IsAccountingProject, IsPOSProject or IsFnBProject.",
			category: "Licensing",
			defaultSeverity: DiagnosticSeverity.Warning,
			isEnabledByDefault: true);

		/// <summary>
		/// LIC002 is reported when the RootNamespace key is absent. {0} receives the fallback
		/// namespace the generated file was placed in.
		/// </summary>
		private static readonly DiagnosticDescriptor s_missingRootNamespace = new(
			id: "LIC002",
			title: "Missing RootNamespace build property",
			messageFormat: "The RootNamespace build property was not found. The LicenseHelper source will be generated into the fallback namespace '{0}'.",
			category: "Licensing",
			defaultSeverity: DiagnosticSeverity.Warning,
			isEnabledByDefault: true);

		/// <summary>
		/// The pipeline has one step that projects the global options into a tuple, and one output
		/// step fed by that tuple. Roslyn re-runs the output step when the projected value changes.
		/// </summary>
		public void Initialize(IncrementalGeneratorInitializationContext context)
        {
			// The tuple holds only bools and strings, so equal option sets give equal values, and
			// Roslyn can skip regeneration when nothing relevant changed.
			var configProvider = context.AnalyzerConfigOptionsProvider
				.Select((config, _) =>
				{
					// When a key is missing, TryGetValue leaves the out variable null, which the
					// null checks below turn into false.
					config.GlobalOptions.TryGetValue(
						"build_property.IsAccountingProject", out var acc);
					// Same handling as the accounting flag: a missing key yields null and
					// therefore false.
					config.GlobalOptions.TryGetValue(
						"build_property.IsPOSProject", out var pos);
					// Same handling as the other flags; FnB is the variant used when the other two
					// flags are false.
					config.GlobalOptions.TryGetValue(
						"build_property.IsFnBProject", out var fnb);
					// hasRoot reflects only whether the key exists. When it is missing, the
					// namespace falls back to "PELSANIA.LicensingControl" and LIC002 is reported.
					var hasRoot = config.GlobalOptions.TryGetValue(
						"build_property.RootNamespace", out var ns);

					// Only a case-insensitive "true" sets a flag. For example "True" or "TRUE"
					// count, while "1" or "yes" count as false.
					return (
						IsAccountingProject: acc != null &&
							acc.Equals("true", StringComparison.OrdinalIgnoreCase),
						IsPOSProject: pos != null &&
							pos.Equals("true", StringComparison.OrdinalIgnoreCase),
						IsFnBProject: fnb != null &&
							fnb.Equals("true", StringComparison.OrdinalIgnoreCase),
						IsNamespaceFallback: !hasRoot,
						Namespace: ns ?? "PELSANIA.LicensingControl");
				});

			// Runs with the projected tuple. All diagnostics and the single source file come from
			// this callback.
			context.RegisterSourceOutput(configProvider, (spc, config) =>
			{
				// There are three possible flags, hence capacity 3. nameof yields the tuple
				// element names, such as "IsPOSProject", which is the text LIC001 shows.
				var setFlagNames = new List<string>(3);
				// The flags are added in Accounting, POS, FnB order, so the joined list in LIC001
				// always follows the same order as the precedence chosen below.
				if (config.IsAccountingProject)
				{
					setFlagNames.Add(nameof(config.IsAccountingProject));
				}

				if (config.IsPOSProject)
				{
					setFlagNames.Add(nameof(config.IsPOSProject));
				}

				if (config.IsFnBProject)
				{
					setFlagNames.Add(nameof(config.IsFnBProject));
				}

				// If no flag is true, nothing is generated and no diagnostic is reported, not even
				// LIC002.
				if (setFlagNames.Count == 0)
				{
					return;
				}

				// The missing-namespace warning is reported only for a project that actually
				// receives the generated helper.
				if (config.IsNamespaceFallback)
				{
					spc.ReportDiagnostic(Diagnostic.Create(
						s_missingRootNamespace, Location.None, config.Namespace));
				}

				// This precedence (Accounting, then POS, then FnB) must stay the same as the
				// source selection below, or LIC001 would name a helper other than the one generated.
				// For example, setting both POS and FnB reports "IsPOSProject, IsFnBProject" and
				// generates POS.
				var generatedFor = config.IsAccountingProject ? "Accounting"
					: config.IsPOSProject ? "POS" : "FnB";

				// LIC001 is reported when two or all three flags are true. Generation still goes
				// ahead with the precedence winner.
				if (setFlagNames.Count > 1)
				{
					spc.ReportDiagnostic(Diagnostic.Create(
						s_ambiguousProjectType,
						Location.None,
						string.Join(", ", setFlagNames),
						generatedFor));
				}

				// Both POS and FnB go through BuildPOSSource, and the bool picks which
				// GetProductId body is emitted. The chain's order must stay in step with
				// generatedFor.
				var source = config.IsAccountingProject ? BuildAccountingSource(config.Namespace)
					: config.IsPOSProject ? BuildPOSSource(config.Namespace, true)
					: BuildPOSSource(config.Namespace, false);

				// The hint name is fixed, and this callback adds it at most once per run.
				spc.AddSource("LicenseHelper.g.cs", source);
			});
        }
		/// <summary>
		/// Builds the accounting variant. Its GetProductId asks the server license helper for the
		/// product ID and turns an empty string into null. Its IsLicenseMatch checks plugin and
		/// product binding first, then the company profile, then expiry. So an expired license
		/// issued to another company reports the account-book message, not "License expired!".
		/// </summary>
		private static string BuildAccountingSource(string @namespace)
		{
			var sb = new StringBuilder();
			// These usings must cover every type the shared fragments use, such as DBSetting, Task
			// and License, because the fragments carry no usings of their own.
			sb.AppendLine(@"using PELSANIA.LicensingControl;
using AutoCount;
using AutoCount.AutoCountServer;
using AutoCount.Data;
using AutoCount.LicenseControl;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
");
			// The namespace text is appended as given; the literal that follows opens its brace
			// block.
			sb.Append("namespace " + @namespace);
			// The class is abstract and every member is static, so it cannot be instantiated and
			// is used only through its static members. Fragment order does not matter to the
			// compiler, but every fragment calls helpers that must all be present in this one
			// class body.
			sb.AppendLine(@"
{
	internal abstract class LicenseHelper
	{
		" + INTERNAL_PROPERTIES + @"
		" + VERIFY_ONLINE_LICENSE + @"
		" + REGISTER_ONLINE_LICENSE + @"
		" + GET_ACTIVATION_CODE + @"
		
		private static string GetProductId(DBSetting dbSetting)
        {
            // AutoCount license
            var licenseServerHelper = new LicenseServiceHelper(dbSetting);
            var acLicenseInfo = licenseServerHelper.GetLicenseInfo();

            var productId = acLicenseInfo?.ProductID;
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }
        " + GET_COMPANY_PROFILE + @"
        " + COMPANY_MATCHING + @"
        
        /// <summary>
        /// Checks that the license is bound to the given plugin and the current account book,
        /// and that it is still valid
        /// </summary>
        /// <returns>Failure reason, or empty when matched</returns>
        private static string IsLicenseMatch(DBSetting dbSetting, Guid pluginGuid, string productId, License license)
        {
            if (!license.IsLicenseMatched(pluginGuid, productId))
            {
                return ""Invalid license! The license is not registered with the current account book"";
            }

            if (!IsCompanyProfileMatched(dbSetting, license.CompanyName, license.CompanyAddress))
            {
                return ""Invalid license! The license is not registered with the current account book"";
            }

            if (license.IsExpired())
            {
                return ""License expired!"";
            }

            return string.Empty;
        }
        " + INITIALIZE_DATABASE + @"
		" + RESET_LICENSE_STATUS + @"
    }");

			// The payload and result classes come after the helper's closing brace, so they are
			// siblings of LicenseHelper in the namespace.
			sb.AppendLine(PAYLOAD_CLASS);
			// This closing brace ends the namespace block opened after the namespace line.
			sb.Append('}');

			return sb.ToString();
		}

		/// <summary>
		/// Builds the POS or FnB variant. The only generated difference is the argument passed to
		/// LicenseConfiguration: 0 when isPOSSource is true and 1 otherwise, as labelled by the
		/// emitted comments. Both variants read the product ID from the license entity and map
		/// empty to null, matching the accounting version.
		/// </summary>
		private static string BuildPOSSource(string @namespace, bool isPOSSource)
		{
			var sb = new StringBuilder();
			// These usings match the accounting ones, except that the POS namespace takes the
			// place of the server namespace needed by LicenseServiceHelper.
			sb.AppendLine(@"using PELSANIA.LicensingControl;
using AutoCount;
using AutoCount.Data;
using AutoCount.POS;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
");
			sb.Append("namespace " + @namespace);
			// Same fragment order as the accounting builder. Only the conditional GetProductId
			// block differs, so any edit to a shared constant reaches all three variants.
			sb.AppendLine(@"
{
    internal abstract class LicenseHelper
    {
		" + INTERNAL_PROPERTIES + @"
		" + VERIFY_ONLINE_LICENSE + @"
		" + REGISTER_ONLINE_LICENSE + @"
		" + GET_ACTIVATION_CODE + @"
        " + (isPOSSource ? @"
		private static string GetProductId(DBSetting dbSetting)
        {
            // POS License => 0
            var licenseConfiguration = new LicenseConfiguration(0, dbSetting);
            var productId = licenseConfiguration.LicenseEntity?.GetDisplayFullProductID();
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }" : @"
		private static string GetProductId(DBSetting dbSetting)
        {
            // FnB License => 1
            var licenseConfiguration = new LicenseConfiguration(1, dbSetting);
            var productId = licenseConfiguration.LicenseEntity?.GetDisplayFullProductID();
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }") + @"
        " + GET_COMPANY_PROFILE + @"
        " + COMPANY_MATCHING + @"
        
        /// <summary>
        /// Checks that the license is bound to the given plugin and the current account book,
        /// and that it is still valid
        /// </summary>
        /// <returns>Failure reason, or empty when matched</returns>
        private static string IsLicenseMatch(DBSetting dbSetting, Guid pluginGuid, string productId, License license)
        {
            if (!license.IsLicenseMatched(pluginGuid, productId))
            {
                return ""Invalid license! The license is not registered with the current account book"";
            }

            if (!IsCompanyProfileMatched(dbSetting, license.CompanyName, license.CompanyAddress))
            {
                return ""Invalid license! The license is not registered with the current account book"";
            }

            if (license.IsExpired())
            {
                return ""License expired!"";
            }

            return string.Empty;
        }
        " + INITIALIZE_DATABASE + @"
		" + RESET_LICENSE_STATUS + @"
    }");

			// The closing sequence matches the accounting builder: payload classes, then the
			// namespace brace, after which a nullable directive is appended as the file's last
			// text.
			sb.AppendLine(PAYLOAD_CLASS);
			sb.Append('}');
			sb.Append("\n\n#nullable disable");


			return sb.ToString();
		}
	}
}
