/*
 * Declares what a module's owner offers back to it: raising an event for an engine handle, and
 * access to IRazor.
 */
namespace LPRService.Shared
{
    public interface IModuleOwner
    {
        void TriggerEvent(System.IntPtr engine, ExternalEventTriggerConfig config);
        IRazor GetRazorInterface();
    }
}
