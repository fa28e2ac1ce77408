// Stand-in for the licensing library of namespace PELSANIA.LicensingControl and its licence server,
// with only the members that the generated code calls. The licence server always refuses: preview
// and registration throw its refusal, and an online retrieval returns it. Verify holds no key, so no
// licence envelope passes it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSANIA.LicensingControl
{
	public static class LicenseUtil
	{
		public static Task<LicensePreview> PreviewLicenseAsync(Guid pluginGuid, string activationCode)
		{
			return Task.FromException<LicensePreview>(Refusal());
		}

		public static Task<LicenseEnvelope> RegisterLicenseAsync(Guid pluginGuid, string activationCode, string productId)
		{
			return Task.FromException<LicenseEnvelope>(Refusal());
		}

		public static Task<RemoteLicenseResult> RetrieveOnlineLicenseAsync(string activationCode, string productId)
		{
			return Task.FromResult(new RemoteLicenseResult(RemoteLicenseStatus.Refused, null));
		}

		public static LicenseVerificationResult Verify(LicenseEnvelope envelope)
		{
			return Verify(envelope.ToPortableFormat());
		}

		/// <summary>
		/// With no key to check a signature against, empty text is missing and any other text fails
		/// the signature check.
		/// </summary>
		public static LicenseVerificationResult Verify(string portableFormat)
		{
			return new LicenseVerificationResult(string.IsNullOrEmpty(portableFormat)
				? LicenseVerificationStatus.Missing
				: LicenseVerificationStatus.InvalidSignature);
		}

		private static LicenseException Refusal()
		{
			return new LicenseException(EnumDescriptor.GetRemoteLicenseStatusMessage(RemoteLicenseStatus.Refused));
		}
	}

	public static class EnumDescriptor
	{
		public static string GetVerificationStatusMessage(LicenseVerificationStatus status)
		{
			switch (status)
			{
				case LicenseVerificationStatus.Success:
					return "The license is valid.";
				case LicenseVerificationStatus.Missing:
					return "No license data was found.";
				default:
					return "The license signature is invalid.";
			}
		}

		public static string GetRemoteLicenseStatusMessage(RemoteLicenseStatus status)
		{
			switch (status)
			{
				case RemoteLicenseStatus.Success:
					return "The license was retrieved.";
				case RemoteLicenseStatus.Refused:
					return "The license server refused the activation code.";
				default:
					return "The license server gave an unknown answer.";
			}
		}
	}

	public enum LicenseVerificationStatus
	{
		Success,
		Missing,
		InvalidSignature,
	}

	public enum RemoteLicenseStatus
	{
		Unknown,
		Success,
		Refused,
	}

	public class LicenseException : Exception
	{
		public LicenseException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// What the licence server tells of an activation code before it is registered.
	/// </summary>
	public sealed class LicensePreview
	{
		public string CompanyName { get; }

		public string CompanyAddress1 { get; }
	}

	/// <summary>
	/// A signed licence as the licence server sends it.
	/// </summary>
	public sealed class LicenseEnvelope
	{
		private readonly string _portableFormat;

		public LicenseEnvelope(string portableFormat)
		{
			_portableFormat = portableFormat;
		}

		/// <returns>The text that is stored, and that Verify(string) reads back</returns>
		public string ToPortableFormat()
		{
			return _portableFormat;
		}
	}

	public sealed class LicenseVerificationResult
	{
		public LicenseVerificationResult(LicenseVerificationStatus status)
		{
			Status = status;
		}

		public LicenseVerificationStatus Status { get; }

		/// <summary>
		/// The verified licence; null unless Status is Success.
		/// </summary>
		public License Data { get; }
	}

	public sealed class RemoteLicenseResult
	{
		public RemoteLicenseResult(RemoteLicenseStatus status, LicenseEnvelope data)
		{
			Status = status;
			Data = data;
		}

		public RemoteLicenseStatus Status { get; }

		public LicenseEnvelope Data { get; }
	}

	public sealed class License
	{
		private readonly Guid _pluginGuid;
		private readonly string _productId;
		private readonly DateTime _expiryDate;

		public License(Guid pluginGuid, string productId, string companyName, string companyAddress, DateTime expiryDate, IReadOnlyList<string> modules)
		{
			_pluginGuid = pluginGuid;
			_productId = productId;
			CompanyName = companyName;
			CompanyAddress = companyAddress;
			_expiryDate = expiryDate;
			Modules = modules;
		}

		public string CompanyName { get; }

		public string CompanyAddress { get; }

		public IReadOnlyList<string> Modules { get; }

		/// <summary>
		/// True when the licence was issued for this plug-in and this AutoCount product.
		/// </summary>
		public bool IsLicenseMatched(Guid pluginGuid, string productId)
		{
			return pluginGuid == _pluginGuid && string.Equals(productId, _productId, StringComparison.Ordinal);
		}

		public bool IsExpired()
		{
			return DateTime.Today > _expiryDate;
		}
	}
}
