/*
 * Lists the products that msi.dll registers under an upgrade code, with each one's code, name,
 * version and install state. FindRelatedProductsByUpgradeCode steps MsiEnumRelatedProducts through
 * indices from zero. For each product code it queries the state and reads two properties through
 * GetProductProperty, which enlarges its buffer when the API reports more data. ParseVersion and
 * ToState convert the raw strings and state codes, falling back to null and Unknown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace UpgradeCheckCustomAction
{
    public class ProductInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null when the product reports no version string or one that Version cannot parse.
        /// </summary>
        public Version Version { get; set; }
        public ProductState State { get; set; }
    }
    /// <summary>
    /// These values differ from the raw installer state codes; ToState maps them, so raw 5 becomes
    /// Default (3).
    /// </summary>
    public enum ProductState
    {
        Unknown = 0, 
        Advertised = 1, 
        Absent = 2, 
        Default = 3
    }

    public static class MsiProductQuery
    {
        /// <summary>
        /// A product code is a braced GUID string of 38 characters; the buffer adds one slot for
        /// the terminating null.
        /// </summary>
        private const int MaxGuidChars  = 38;

        private const int NoError = 0;
        private const int ErrorNoMoreItems = 259;
        private const int ErrorUnknownProduct = 1605;
        private const int ErrorUnknownProperty = 1608;
        private const int ErrorMoreData = 234;

        private const int InstallStateUnknown       = -1;  // Product is not configured for this user
        private const int InstallStateAdvertised    =  1;  // Product is advertised but not installed 
        private const int InstallStateAbsent        =  2;  // Product is installed for a different user
        private const int InstallStateDefault       =  5;  // Product is installed for the current user

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode,
                                                         int dwReserved,
                                                         int productIndex,
                                                         StringBuilder productBuf);
        
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int MsiGetProductInfo(string product,
                                                    string property,
                                                    StringBuilder valueBuf,
                                                    ref int cchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int MsiQueryProductState(string product);

        /// <summary>
        /// Returns an empty list if the first enumeration call fails, which includes the case where
        /// no product shares the upgrade code.
        /// </summary>
        public static List<ProductInfo> FindRelatedProductsByUpgradeCode(string upgradeCode)
        {
	        // The buffer is reused across iterations and cleared at the top of each loop.
	        StringBuilder productCodeBuf = new  StringBuilder( MaxGuidChars + 1 );

	        List<ProductInfo> installedProducts = new List<ProductInfo>();

	        // Indices must run upward from zero without gaps; the loop ends on ErrorNoMoreItems
	        // past the last product and on any other error code, such as a malformed upgrade code.
	        for (int productIndex = 0;; ++productIndex)
	        {
		        productCodeBuf.Length = 0;

		        if (MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCodeBuf) != NoError)
		        {
			        break;
		        }

                string productCode = productCodeBuf.ToString();

                // Each product costs three more API calls. An unknown product or property yields
                // an empty name, and an empty version string becomes a null Version.
                ProductInfo info = new ProductInfo
                {
                    Code = productCode,
                    State = ToState(MsiQueryProductState(productCode)),
                    Name = GetProductProperty(productCode, "InstalledProductName"),
                    Version = ParseVersion(GetProductProperty(productCode, "VersionString"))
		        };

                installedProducts.Add(info);
	        }

	        return installedProducts;
        }

        /// <summary>
        /// Returns null for empty input and for any string the Version constructor rejects, so a
        /// bad version never throws out of the enumeration.
        /// </summary>
        private static Version ParseVersion(string version)
        {
	        try
	        {
		        if (string.IsNullOrEmpty(version))
		        {
			        return null;
		        }

		        return new Version(version);
	        }
	        catch (Exception)
	        {
		        return null;
	        }
        }

        private static string GetProductProperty(string productCode, string propertyName)
        {
	        // The size is in characters and is passed by reference: it carries the buffer capacity
	        // into the call, and the call can overwrite it with the length of the value.
	        int valueLength = 1024;

	        StringBuilder valueBuilder = new StringBuilder(valueLength);

	        int propertyResult = MsiGetProductInfo(productCode, propertyName, valueBuilder, ref valueLength);

	        // A missing property or product returns an empty string rather than a failure.
	        if (propertyResult == ErrorUnknownProperty || propertyResult == ErrorUnknownProduct)
	        {
		        return string.Empty;
	        }

	        if (propertyResult == ErrorMoreData)
	        {
		        do
		        {
			        // After ErrorMoreData, valueLength holds the length of the value without its
			        // terminating null, and the extra 100 characters give headroom. For a
			        // 1500-character value, the retry runs with a capacity of 1600.
			        valueLength += 100;
			        valueBuilder.EnsureCapacity(valueLength);

			        propertyResult = MsiGetProductInfo(productCode, propertyName, valueBuilder, ref valueLength);
		        } while (propertyResult == ErrorMoreData);
	        }

	        return valueBuilder.ToString();
        }

        private static ProductState ToState(int value)
        {
	        switch (value)
	        {
		        case InstallStateAdvertised:
			        return ProductState.Advertised;

		        case InstallStateAbsent:
			        return ProductState.Absent;

		        case InstallStateDefault:
			        return ProductState.Default;

		        case InstallStateUnknown:
			        return ProductState.Unknown;

		        // Any code not listed above, such as a negative code other than -1, also maps to
		        // Unknown.
		        default:
			        return ProductState.Unknown;
	        }
        }
    }
}
