/*
 * Declares compiling a named template for a type and rendering a named template with a typed
 * model.
 */
using System;

namespace LPRService.Shared
{
    public interface IRazor
    {
        void CompileEngineTemplate(string name, Type type);
        string Render<T>(string name, Type type, T model);
    }
}
