/*
 * Loads two XAML files of the solution as plain XML and checks that every style key listed in a
 * test is declared as a Style in a given resources element. For EnterpriseSearchStyles.xaml that
 * element is the root; for Search.xaml it is the UserControl.Resources element. StyleKeys finds
 * the solution folder by walking up from the test's base directory until LanraNex.slnx appears.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace LanraNex.Tests
{
    public class SearchResultStylesTests
    {
        /// <summary>
        /// This is the namespace of the x: prefix, so GetAttribute("Key", XamlNamespace) reads
        /// x:Key and not a plain Key attribute.
        /// </summary>
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void EveryStyleThatTheRendererLooksUpOnTheRowsWrapPanelIsInEnterpriseSearchStyles()
        {
            var keys = StyleKeys("src/EnterpriseSearchStyles.xaml", "/*");

            // Except leaves only the listed keys that the file lacks, so a failure names each
            // missing style.
            Assert.Empty(new[]
            {
                "stSearchResultsGridRow", "stSearchResultsGridRowColumnBorder", "stSearchResultsGridRowColumn", "stSearchResultsRowDropDownArrow",
                "stSearchResultsGridRowColumnCaption", "stSearchResultsGridRowColumnContent", "stSearchResultsGridRowColumnContentHyperlink"
            }.Except(keys));
        }

        [Fact]
        public void EveryStyleThatTheRendererLooksUpFromTheRowsContainerIsInSearchResources()
        {
            // local-name() matches the property element whatever namespace prefix it carries.
            var keys = StyleKeys("src/Search.xaml", "/*/*[local-name()='UserControl.Resources']");

            Assert.Empty(new[]
            {
                "stSearchResultsCategoryHeader", "stSearchResultsCategoryHeaderSpacer", "stSearchResultsImageBorder", "stSearchResultsImageNoImage"
            }.Except(keys));
        }

        private static string[] StyleKeys(string pathFromRoot, string resourcesXPath)
        {
            var root = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            // If no ancestor folder holds LanraNex.slnx, root becomes null and the next pass
            // throws NullReferenceException.
            while (!File.Exists(Path.Combine(root.FullName, "LanraNex.slnx")))
                root = root.Parent;

            var xaml = new XmlDocument();
            xaml.Load(Path.Combine(root.FullName, pathFromRoot));
            // Only Style elements that are direct children of the selected node count, so a style
            // nested in a merged dictionary is not seen, and a Style without x:Key adds an empty
            // string.
            return xaml.SelectSingleNode(resourcesXPath).ChildNodes.OfType<XmlElement>()
                .Where(element => element.LocalName == "Style")
                .Select(style => style.GetAttribute("Key", XamlNamespace))
                .ToArray();
        }
    }
}
