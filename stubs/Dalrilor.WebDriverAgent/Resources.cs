// Stand-in for the Dalrilor.WebDriverAgent package: a blank placeholder WebDriverAgent .ipa, packed
// from the plain files beside this one at build time (see stubs.csproj).
using System.IO;

namespace Dalrilor.WebDriverAgent
{
    public static class Resources
    {
        public static Stream WebDriverAgent => typeof(Resources).Assembly.GetManifestResourceStream("Dalrilor.WebDriverAgent.WebDriverAgent.zip");
    }
}
