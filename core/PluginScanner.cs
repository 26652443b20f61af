/*
 * Finds BepInEx plugin declarations in .dll files by reading their metadata with
 * System.Reflection.Metadata. Scan keeps the .dll paths and flattens each file's plugins into one
 * ScanResult. ScanFile opens a file and passes every type definition to ReadPlugin, which
 * recognises attributes by the full name AttributeName resolves and decodes their arguments with
 * TypeNames. A file that is not a valid PE image yields no plugins.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Renrozo.ModManager;

/// <summary>
/// Reads the BepInEx 5 plugin attributes from .dll metadata, without loading the assemblies.
/// </summary>
public static class PluginScanner
{
    /// <summary>
    /// Paths are filtered by extension case-insensitively, and the result is materialized so each
    /// file is read once.
    /// </summary>
    public static ScanResult Scan(IEnumerable<string> files) =>
        new(files.Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).SelectMany(ScanFile).ToList());

    private static IEnumerable<PluginInfo> ScanFile(string file)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(file));
            // A PE file without .NET metadata, such as a native library, contributes nothing.
            if (!pe.HasMetadata) return [];
            var reader = pe.GetMetadataReader();
            // ToList runs before the using block disposes the PEReader, which the metadata reader
            // still reads from.
            return reader.TypeDefinitions.Select(t => ReadPlugin(reader, file, reader.GetTypeDefinition(t)))
                .OfType<PluginInfo>().ToList();
        }
        catch (BadImageFormatException) { return []; }
    }

    private static PluginInfo? ReadPlugin(MetadataReader reader, string file, TypeDefinition type)
    {
        // These lists are passed by reference into the PluginInfo, so attributes met after
        // BepInPlugin still land in it; a type without BepInPlugin returns null and its other
        // attributes are dropped.
        PluginInfo? plugin = null;
        List<PluginDependency> dependencies = [];
        List<string> incompatibilities = [];
        foreach (var handle in type.GetCustomAttributes())
        {
            var attribute = reader.GetCustomAttribute(handle);
            var name = AttributeName(reader, attribute);
            if (name is not ("BepInEx.BepInPlugin" or "BepInEx.BepInDependency" or "BepInEx.BepInIncompatibility")) continue;
            var arguments = attribute.DecodeValue(TypeNames.Instance).FixedArguments;
            // BepInPlugin's arguments are read as GUID, name and version; the other two attributes
            // carry a GUID first.
            string first = (string)arguments[0].Value!;
            if (name == "BepInEx.BepInPlugin")
                plugin = new PluginInfo(file, first, (string)arguments[1].Value!, (string)arguments[2].Value!, dependencies, incompatibilities);
            else if (name == "BepInEx.BepInIncompatibility")
                incompatibilities.Add(first);
            else if (arguments.Length > 1 && arguments[1].Value is string minimumVersion)
                dependencies.Add(new PluginDependency(first, true, minimumVersion));
            else
                dependencies.Add(new PluginDependency(first, arguments.Length < 2 || ((int)arguments[1].Value! & SoftDependency) == 0, null));
        }
        return plugin;
    }

    /// <summary>
    /// The flags bit that marks a soft dependency: flags 3 has this bit, so the dependency is soft;
    /// flags 1, a missing second argument or a string minimum version makes it hard.
    /// </summary>
    private const int SoftDependency = 2;

    private static string AttributeName(MetadataReader reader, CustomAttribute attribute)
    {
        // The constructor is a MemberReference when the attribute type lives in another assembly
        // and a MethodDefinition when it is declared in the scanned one; either way its parent
        // type gives the name.
        EntityHandle parent = attribute.Constructor.Kind == HandleKind.MemberReference
            ? reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent
            : reader.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor).GetDeclaringType();
        return parent.Kind switch
        {
            HandleKind.TypeReference => TypeNames.Instance.GetTypeFromReference(reader, (TypeReferenceHandle)parent, 0),
            HandleKind.TypeDefinition => TypeNames.Instance.GetTypeFromDefinition(reader, (TypeDefinitionHandle)parent, 0),
            _ => ""
        };
    }

    private static string FullName(MetadataReader reader, StringHandle space, StringHandle name) =>
        reader.GetString(space) + "." + reader.GetString(name);

    /// <summary>
    /// Names the types of attribute arguments; BepInEx's enums are int.
    /// </summary>
    private sealed class TypeNames : ICustomAttributeTypeProvider<string>
    {
        internal static readonly TypeNames Instance = new();
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode.ToString();
        public string GetSystemType() => "System.Type";
        public string GetSZArrayType(string elementType) => elementType + "[]";
        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) =>
            FullName(reader, reader.GetTypeDefinition(handle).Namespace, reader.GetTypeDefinition(handle).Name);
        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) =>
            FullName(reader, reader.GetTypeReference(handle).Namespace, reader.GetTypeReference(handle).Name);
        public string GetTypeFromSerializedName(string name) => name;
        /// <summary>
        /// Reporting every enum as Int32 lets DecodeValue read enum arguments without resolving
        /// their types in other assemblies.
        /// </summary>
        public PrimitiveTypeCode GetUnderlyingEnumType(string type) => PrimitiveTypeCode.Int32;
        public bool IsSystemType(string type) => type == "System.Type";
    }
}

public sealed record ScanResult(IReadOnlyList<PluginInfo> Plugins);

public sealed record PluginInfo(string File, string Guid, string Name, string Version,
    IReadOnlyList<PluginDependency> Dependencies, IReadOnlyList<string> Incompatibilities);

/// <summary>
/// A declared dependency: hard or soft, with the minimum version where one is given.
/// </summary>
public sealed record PluginDependency(string Guid, bool Hard, string? MinimumVersion);
