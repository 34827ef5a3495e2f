/*
 * Loads the window layout embedded in the program assembly as XAML and checks that every element
 * looked up by x:Name exists, with the expected element type where one is given, then checks that
 * the logo image is embedded too.
 */
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace CyraTia.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void WindowLayoutHoldsEveryNamedElementAndLogoIsEmbedded()
        {
            Assembly program = typeof(Release).Assembly;
            XDocument layout;
            // A wrong resource name gives a null stream, and the load then throws.
            using (Stream s = program.GetManifestResourceStream("CyraTia.Window.xaml"))
                layout = XDocument.Load(s);
            // x:Name is an attribute in the XAML language namespace, so it only matches as this
            // namespace plus Name, not as a plain Name attribute.
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var expected = new (string Name, string Type)[]
            {
                ("MinButton", "Button"), ("CloseButton", "Button"), ("Welcome", null), ("Progress", null),
                ("Done", null), ("Error", null), ("Logo", "Image"), ("ProgressLogo", "Image"),
                ("VersionText", "TextBlock"), ("FolderText", "TextBlock"), ("FolderError", "TextBlock"),
                ("ProgressTitle", "TextBlock"), ("ProgressStatus", "TextBlock"), ("ProgressPercent", "TextBlock"),
                ("ErrorText", "TextBlock"), ("DoneText", "TextBlock"), ("ChangeFolder", "Button"),
                ("InstallButton", "Button"), ("CancelButton", "Button"), ("LaunchButton", "Button"),
                ("RetryButton", "Button"), ("OfflineLink", "Button"), ("DesktopCheck", "CheckBox"),
                ("StartMenuCheck", "CheckBox"), ("Bar", "ProgressBar"),
            };
            foreach (var e in expected)
            {
                XElement found = null;
                // The whole tree is scanned and the last match wins, so a duplicated name does not
                // fail the test.
                foreach (XElement el in layout.Descendants())
                    if ((string)el.Attribute(x + "Name") == e.Name) found = el;
                Assert.True(found != null, "missing " + e.Name);
                // The panels are only cast to FrameworkElement, so any element type will do.
                if (e.Type != null) Assert.Equal(e.Type, found.Name.LocalName);
            }
            // Only presence is checked: a null stream means no PNG is embedded under this name.
            using (Stream logo = program.GetManifestResourceStream("CyraTia.logo.png"))
                Assert.NotNull(logo);
        }
    }
}
