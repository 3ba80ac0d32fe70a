using System;

namespace LPRService.Shared
{
    public interface IModule
    {
        string Index();
        void Start(IModuleOwner smth);
        void Stop();

        string GetViewTemplate(string name);

        void OnPlateTrigger(SimplePlate sp);

        void PostData(string key, string data);
    }
}
