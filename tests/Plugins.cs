// Stand-ins for BepInEx 5's plugin attributes (BepInEx is not a served package), with the same
// names and constructors, and a helper that writes real plugin .dll files that carry them.
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;

namespace BepInEx
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string guid, string minimumVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string guid) { }
    }
}

namespace Renrozo.ModManager.Tests
{
    internal static class Plugins
    {
        /// <summary>
        /// Writes a real .dll whose one class carries BepInPlugin(guid, guid, version) and the
        /// given attributes: a string and a flag is a dependency, a string and a string a
        /// versioned one, a lone string an incompatibility.
        /// </summary>
        public static string Write(string file, string guid, string version, params object[][] attributes)
        {
            var assembly = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(file)), typeof(object).Assembly);
            var type = assembly.DefineDynamicModule("plugin").DefineType("Plugin", TypeAttributes.Public);
            type.SetCustomAttribute(Attribute<BepInPlugin>(guid, guid, version));
            foreach (var arguments in attributes)
                type.SetCustomAttribute(arguments.Length == 1 ? Attribute<BepInIncompatibility>(arguments) : Attribute<BepInDependency>(arguments));
            type.CreateType();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            assembly.Save(file);
            return file;
        }

        private static CustomAttributeBuilder Attribute<T>(params object[] arguments) =>
            new(typeof(T).GetConstructor(arguments.Select(a => a.GetType()).ToArray())!, arguments);
    }
}
