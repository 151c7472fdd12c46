using System;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal partial class WebDriverAgentInstaller
    {
        public virtual Task SendAppsToBackground(string udid, CancellationToken cancellationToken) => throw new NotImplementedException("WebDriverAgentInstaller.SendAppsToBackground");
    }
}
