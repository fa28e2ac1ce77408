/*
 * Holds C# source fragments as verbatim string constants rather than compiled code: a block of
 * using directives, a method that reads a product id from the AutoCount license service, and a
 * method that checks a license against that id.
 */
using Microsoft.CodeAnalysis;

namespace PELSANIA.LicensingControl.Generator
{
    internal abstract class AccountingGenerator
    {
        /// <summary>
        /// Ends with a line break, so whatever text is appended next starts on its own line; the
        /// snippets below use types from these namespaces.
        /// </summary>
        internal const string IMPORTS = @"using PELSANIA.LicensingControl;
using AutoCount;
using AutoCount.AutoCountServer;
using AutoCount.Data;
using AutoCount.LicenseControl;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
";

        /// <summary>
        /// In the snippet, a missing license info and an empty ProductID both come back as null, so
        /// callers test only for null.
        /// </summary>
        internal const string GET_PRODUCT_ID = @"
		private static string GetProductId(DBSetting dbSetting)
        {
            // AutoCount license
            var licenseServerHelper = new LicenseServiceHelper(dbSetting);
            var acLicenseInfo = licenseServerHelper.GetLicenseInfo();

            var productId = acLicenseInfo?.ProductID;
            if (string.IsNullOrEmpty(productId))
                productId = null;

            return productId;
        }";

        /// <summary>
        /// In the snippet, checks run in order and the first failure wins; both binding failures
        /// give the same message, and an empty string means matched.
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
