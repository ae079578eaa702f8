/*
 * Reports a process as Private when its latest browser message flags private browsing and as
 * Neutral when the flag is false. With no message or no flag it returns null and gives no status.
 * The attribute ranks it above system defaults.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.AboveSystemDefaults)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            if (isPrivate != null) return isPrivate == true ? ApplicationStatus.Private : ApplicationStatus.Neutral;
            return null;
        }
    }
}
