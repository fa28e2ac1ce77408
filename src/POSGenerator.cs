/*
 * Holds C# source templates as string constants: a using-directive block, two GetProductId
 * variants that differ only in the license configuration index they pass (0 for POS, 1 for FnB),
 * and an IsLicenseMatch check.
 */
namespace PELSANIA.LicensingControl.Generator
{
    /// <summary>
    /// Abstract and holding only constants, so it is never instantiated and only groups the
    /// templates.
    /// </summary>
    internal abstract class POSGenerator
    {
        internal const string IMPORTS = @"using PELSANIA.LicensingControl;
using AutoCount;
using AutoCount.Data;
using AutoCount.POS;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
";

        /// <summary>
        /// In the generated helper, an empty product ID or a missing license entity becomes null.
        /// </summary>
        internal const string GET_POS_PRODUCT_ID = @"
		private static string GetProductId(DBSetting dbSetting)
        {
            // POS License => 0
            var licenseConfiguration = new LicenseConfiguration(0, dbSetting);
            var productId = licenseConfiguration.LicenseEntity?.GetDisplayFullProductID();
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }";

        /// <summary>
        /// Declares the same method name as the POS variant, so only one of the two can go into a
        /// given type.
        /// </summary>
        internal const string GET_FNB_PRODUCT_ID = @"
		private static string GetProductId(DBSetting dbSetting)
        {
            // FnB License => 1
            var licenseConfiguration = new LicenseConfiguration(1, dbSetting);
            var productId = licenseConfiguration.LicenseEntity?.GetDisplayFullProductID();
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }";

        /// <summary>
        /// IsCompanyProfileMatched is not declared in this snippet, so the type receiving it must
        /// supply that method; the checks run plugin binding, then company, then expiry, and only a
        /// full pass returns an empty string.
        /// </summary>
        internal const string LICENSE_MATCHING = @"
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
        }";
    }
}
