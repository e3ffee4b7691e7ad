/*
 * Tests the upgrade version check and the related-product query against installed products read
 * from a file. Each test writes tab-separated product lines to a temporary file and points the
 * process-wide MSI_PRODUCTS variable at it before any call, so a call sees whatever the last
 * ListProducts wrote. The check test fills a session's ProductVersion and UpgradeCode and runs the
 * action while a timer records and closes any open forms. It then compares the result and the
 * recorded captions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace UpgradeCheckCustomAction
{
    /// <summary>
    /// Both entry points over the msi stand-in; the installed products are a MSI_PRODUCTS file written by each test.
    /// </summary>
    public class UpgradeCheckTests
    {
        /// <summary>
        /// Other differs from Upgrade only in its first group, so it is left out only if the whole
        /// code is compared.
        /// </summary>
        private const string Upgrade = "{11111111-2222-3333-4444-555555555555}";
        private const string Other = "{99999999-2222-3333-4444-555555555555}";

        // MSI_PRODUCTS lines: ProductCode, UpgradeCode, install state, InstalledProductName, VersionString.
        private const string Installed = "{AAAAAAAA-0000-0000-0000-000000000001}\t" + Upgrade + "\t5\tSample\t1.0.0\n";
        /// <summary>
        /// Together with Installed this gives two related products under one upgrade code, and the
        /// theory then expects NotExecuted.
        /// </summary>
        private const string Second = "{AAAAAAAA-0000-0000-0000-000000000002}\t" + Upgrade + "\t5\tSample\t1.5.0\n";
        /// <summary>
        /// Install state 1 instead of 5; the check is expected to end NotExecuted for such a
        /// product.
        /// </summary>
        private const string Advertised = "{AAAAAAAA-0000-0000-0000-000000000001}\t" + Upgrade + "\t1\tSample\t1.0.0\n";
        /// <summary>
        /// The installed version cannot be parsed, yet the check still expects Success for a new
        /// version of 2.0.0.
        /// </summary>
        private const string NoVersion = "{AAAAAAAA-0000-0000-0000-000000000001}\t" + Upgrade + "\t5\tSample\tone\n";

        private static void ListProducts(string products)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, products);
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", path);
        }

        /// <summary>
        /// Against installed 1.0.0, version 2.0.0 succeeds, while 0.9, 1.0.0 and an empty version
        /// each fail with an Error box. The unparsable "two" fails without any box, and an empty or
        /// unmatched upgrade code gives NotExecuted.
        /// </summary>
        [Theory]
        [InlineData("2.0.0", Upgrade, Installed, ActionResult.Success, false)]
        [InlineData("0.9", Upgrade, Installed, ActionResult.Failure, true)]
        [InlineData("1.0.0", Upgrade, Installed, ActionResult.Failure, true)]
        [InlineData("", Upgrade, Installed, ActionResult.Failure, true)]
        [InlineData("two", Upgrade, Installed, ActionResult.Failure, false)]
        [InlineData("2.0.0", "", Installed, ActionResult.NotExecuted, false)]
        [InlineData("2.0.0", Other, Installed, ActionResult.NotExecuted, false)]
        [InlineData("2.0.0", Upgrade, Installed + Second, ActionResult.NotExecuted, false)]
        [InlineData("2.0.0", Upgrade, Advertised, ActionResult.NotExecuted, false)]
        [InlineData("2.0.0", Upgrade, NoVersion, ActionResult.Success, false)]
        public void UpgradeVersionCheckAllowsOnlyAnUpgrade(string productVersion, string upgradeCode, string products,
                                                           ActionResult expected, bool errorShown)
        {
            ListProducts(products);

            Session session = Session.FromHandle((IntPtr)1, false);
            session["ProductVersion"] = productVersion;
            session["UpgradeCode"] = upgradeCode;

            List<string> captions = new List<string>();
            ActionResult result;
            using (Timer timer = new Timer { Interval = 200 })
            {
                // Ticks only inside the message box's modal loop.
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a snapshot first, because closing a form removes it from
                    // OpenForms while the loop is still running.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                result = CustomActions.UpgradeVersionCheck(session);
            }

            Assert.Equal(expected, result);
            // When errorShown is set, exactly one form titled Error must have appeared; otherwise
            // no form at all.
            Assert.Equal(errorShown ? new[] { "Error" } : new string[0], captions);
        }

        [Fact]
        public void FindRelatedProductsByUpgradeCodeListsTheProductsOfThatCode()
        {
            string longName = new string('n', 1500);
            // The third line has a lowercase upgrade code, state 2, a 1500-character name and an
            // unparsable version; the fourth line belongs to Other.
            ListProducts(Installed
                         + "{AAAAAAAA-0000-0000-0000-000000000003}\t" + Upgrade.ToLowerInvariant() + "\t2\t" + longName + "\tnot a version\n"
                         + "{AAAAAAAA-0000-0000-0000-000000000004}\t" + Other + "\t5\tOther\t3.0\n");

            List<ProductInfo> products = MsiProductQuery.FindRelatedProductsByUpgradeCode(Upgrade);

            // Results keep file order; the lowercase code still matches, and Other's product is
            // left out.
            Assert.Equal(new[] { "{AAAAAAAA-0000-0000-0000-000000000001}", "{AAAAAAAA-0000-0000-0000-000000000003}" },
                         products.Select(p => p.Code));
            Assert.Equal(new[] { "Sample", longName }, products.Select(p => p.Name));
            // The unparsable "not a version" must come back as null rather than throw.
            Assert.Equal(new[] { new Version(1, 0, 0), null }, products.Select(p => p.Version));
            // State 5 must map to Default and state 2 to Absent.
            Assert.Equal(new[] { ProductState.Default, ProductState.Absent }, products.Select(p => p.State).ToArray());

            // An upgrade code that is no GUID is refused by MSI; the enumeration must end there, not run on forever.
            Task<List<ProductInfo>> malformed = Task.Run(() => MsiProductQuery.FindRelatedProductsByUpgradeCode("ABC"));
            // The enumeration gets ten seconds before it counts as hung.
            Assert.True(malformed.Wait(10000), "the enumeration did not end");
            Assert.Empty(malformed.Result);
        }
    }
}
