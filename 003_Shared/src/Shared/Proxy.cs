/*
 * Creates plugin instances and loads assemblies inside whichever application domain hosts this
 * object. Because it derives from MarshalByRefObject, a caller in another domain works through a
 * remote reference, and the loaded assemblies stay in the hosting domain.
 */
using System;
using System.Linq;
using System.Reflection;
using LPRService.Shared;

public class Proxy : MarshalByRefObject
{
    Assembly GetAssembly(string path)
    {
        return Assembly.LoadFrom(path);
    }

    /// <summary>
    /// Returning null gives the remote object an unlimited lease, so an idle proxy is not
    /// disconnected.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    public IModule CreatePluginInstance(string path)
    {
        var assembly = GetAssembly(path);

        // Only the first public type that implements IModule, in GetTypes order, is created, and
        // it needs a public parameterless constructor; if no type matches, the method returns
        // null.
        foreach (var t in assembly.GetTypes().Where(t => t.IsPublic))
        {
            if (t.GetInterfaces().Contains(typeof(IModule)))
            {
                return (IModule)Activator.CreateInstance(t);
            }
        }

        return null;
    }

    public void LoadAssembly(string fullpath)
    {
        // Only the assembly identity is read from the file, and the load is then done by full
        // name, so the domain's own probing rules find the assembly, not the given path.
        var name = AssemblyName.GetAssemblyName(fullpath);
        AppDomain.CurrentDomain.Load(name.FullName);
    }

    public void LoadAssemblyFullname(string fullname)
    {
        AppDomain.CurrentDomain.Load(fullname);
    }

    public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
    {
        return null;
    }
}
