/*
 * Declares what a module exposes: an index, starting with an owner, stopping, view templates,
 * plate triggers and posted key-value data.
 */
using System;

namespace LPRService.Shared
{
    public interface IModule
    {
        string Index();
        void Start(IModuleOwner owner);
        void Stop();

        string GetViewTemplate(string name);

        void OnPlateTrigger(SimplePlate plate);

        void PostData(string key, string data);
    }
}
