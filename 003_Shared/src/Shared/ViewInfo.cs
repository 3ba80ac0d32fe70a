/*
 * An immutable pairing of a name with a model type, both set at construction.
 */
using System;

public class ViewInfo
{
    public string Name { get; }
    public Type ModelType { get; }

    public ViewInfo(string name, Type type)
    {
        Name = name;
        ModelType = type;
    }
}
