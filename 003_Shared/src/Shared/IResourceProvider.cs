/*
 * Declares looking up view templates by name, either directly or by module name and resource name.
 */
namespace LPRService.Shared
{
    public interface IResourceProvider
    {
        string GetViewTemplate(string name);
        string GetModuleViewTemplate(string module_name, string resource_name);
    }
}
