// Part of the headless stand-in for MAUI's Windows platform: the runtime honours this attribute by name, letting the
// dynamic PickedFile subclass override an internal member of Microsoft.Maui.Essentials.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
}
