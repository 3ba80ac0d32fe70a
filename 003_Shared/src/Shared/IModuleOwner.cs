namespace LPRService.Shared
{
    public interface IModuleOwner
    {
        void TriggerEvent(System.IntPtr engine, ExternalEventTriggerConfig eetc);
        IRazor GetRazorInterface();
    }
}
