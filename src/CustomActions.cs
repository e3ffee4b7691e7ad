/*
 * Lets an install go ahead only when its version is strictly newer than the one product already
 * registered under the same upgrade code. UpgradeVersionCheck reads the UpgradeCode and
 * ProductVersion session properties, asks MsiProductQuery for related products and compares
 * versions. An equal or older version shows an error dialog and returns Failure; if there is no
 * usable product to compare against, it returns NotExecuted. Exceptions are logged and returned as
 * Failure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace UpgradeCheckCustomAction
{
    public class CustomActions
    {
        [CustomAction]  
        public static ActionResult UpgradeVersionCheck(Session session)  
        {
            try 
            {
                string upgradeCode = session["UpgradeCode"];

                // ProductVersion is checked before the upgrade code, so a missing version fails
                // the install even when no upgrade code is set.
                if (String.IsNullOrEmpty(session["ProductVersion"]))
                {
                    string error = "Installer Session property 'ProductVersion' is required.  Make sure that it is defined in your Wix file and contains the installers current version";

                    session.Log(error);

                    MessageBox.Show(error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return ActionResult.Failure;
                }

                // A string that Version rejects, such as "5" or "1.x", throws here and ends in the
                // catch block, which returns Failure.
                Version installerVersion = new Version(session["ProductVersion"]);
            
                if (String.IsNullOrEmpty(upgradeCode)) 
                {
                    session.Log("Could not locate upgrade code, skipping UpgradeVersionCheck action.");
                    return ActionResult.NotExecuted;
                }

                session.Log("Executing CustomAction UpgradeVersionCheck with upgrade code: {0}", upgradeCode);
                List<ProductInfo> relatedProducts = MsiProductQuery.FindRelatedProductsByUpgradeCode(upgradeCode);

                // Zero matches, as on a first install, and several matches are both treated as
                // nothing to compare, so both return NotExecuted.
                if (relatedProducts.Count != 1)
                {
                    session.Log("Unable to locate product related to upgrade code: {0}", upgradeCode);
                    return ActionResult.NotExecuted;
                }

                ProductInfo product = relatedProducts[0];

                // Only a product that ToState mapped to Default, meaning installed for the current
                // user, is compared; advertised, absent and unknown products are skipped.
                if (product.State != ProductState.Default)
                {
                    session.Log("Found product '{0}' with state '{1}', not performing upgrade check because state is no Default",
	                    product.Code,
	                    product.State);

                    return ActionResult.NotExecuted;
                }

                // Components are compared in order, so 2.1.0 against an installed 2.0.5 gives a
                // positive result. If the installed version was missing or unparsable,
                // product.Version is null and CompareTo returns a positive value, so that case
                // also counts as an upgrade.
                int comparison = installerVersion.CompareTo(product.Version);
            
                if (comparison > 0)
                {
                    session.Log("Detected '{0}' upgrade from {1} to {2}.", product.Name, product.Version, installerVersion);
                    return ActionResult.Success;
                }
                else if (comparison < 0)
                {
                    session.Log("Error: Detected downgrade for '{0}', product downgrades are not supported", product.Name);
                
                    MessageBox.Show(String.Format("A newer version of {0} is already installed, downgrades are not allowed", product.Name),
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                    return ActionResult.Failure;
                }
                else
                {
                    session.Log("Error:  Detected install of same version for product '{0}', not supported", product.Name);

                    MessageBox.Show("Unable to install the same version",
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from session access, version parsing or the msi.dll queries end here,
                // and only their message is logged.
                session.Log("ERROR: Failed to perform upgrade version check, reason: {0}", ex.Message);
                return ActionResult.Failure;
            }
        }
    }
}
