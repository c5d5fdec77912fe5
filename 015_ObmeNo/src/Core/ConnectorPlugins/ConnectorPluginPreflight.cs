/*
 * Checks a connector package directory before any of its code is loaded. It reads the manifest,
 * validates it against the host's compatibility data, then inspects files, deps.json and assembly
 * metadata through PEReader and AssemblyDependencyResolver. Validate gathers every problem into
 * one error list. Problems with the basic input or the manifest return at once, while the later
 * file and metadata checks keep going so that one run can report many errors. The entry-type check
 * follows interfaces and base types into package-local assemblies. The dependency check walks each
 * deps.json target, resolves each managed asset inside the package, and scans it for references to
 * the host implementation.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Validates a connector package before the loader imports the entry assembly.
/// </summary>
internal static class ConnectorPluginPreflight
{
    /// <summary>
    /// Built once per process from the top-level dll files in the running runtime's directory.
    /// ValidateManagedAsset skips any asset whose simple name is in this set, so framework
    /// assemblies listed in deps.json do not have to ship in the package.
    /// </summary>
    private static readonly IReadOnlySet<string> PlatformAssemblyNames = GetPlatformAssemblyNames();

    /// <summary>
    /// Looked up only at the package root, never in subdirectories.
    /// </summary>
    public const string ManifestFileName = "connector-manifest.json";

    /// <summary>
    /// The returned Package is null whenever any error was recorded. A null hostSharedAssemblies
    /// falls back to the versions of assemblies loaded in the default load context. A null
    /// availablePackages becomes an empty array. The default dependency-manifest limit is 16 * 1024
    /// * 1024 = 16,777,216 bytes.
    /// </summary>
    public static ConnectorPluginPreflightResult Validate(
        string packageDirectory,
        IReadOnlyDictionary<string, string> configuration,
        IReadOnlyList<AvailableConnectorCapability> availableCapabilities,
        string hostApiVersion = "2.0.0",
        IReadOnlyDictionary<string, string>? hostSharedAssemblies = null,
        long maxDependencyManifestBytes = 16L * 1024 * 1024,
        IReadOnlyList<AvailableConnectorPackage>? availablePackages = null)
    {
        // Every check appends to this one list, and Failed wraps the same list, so a returned
        // result holds all errors gathered up to that point in the order they were found.
        var errors = new List<ConnectorPluginPreflightError>();
        // Checked before the directory, so a limit of 0 or less fails with only this error even
        // when the package itself is fine.
        if (maxDependencyManifestBytes <= 0)
        {
            AddError(errors, "invalid_dependency_manifest_limit", "packageDirectory", "Connector dependency manifest size limit must be positive.");
            return Failed(errors);
        }
        // A whitespace-only path counts as missing.
        if (string.IsNullOrWhiteSpace(packageDirectory))
        {
            AddError(errors, "missing_package_directory", "packageDirectory", "Connector package directory is required.");
            return Failed(errors);
        }

        string fullPackageDirectory;
        try
        {
            // A relative path is resolved against the current working directory. Every later path
            // join and containment check uses this full form.
            fullPackageDirectory = Path.GetFullPath(packageDirectory);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            AddError(errors, "invalid_package_directory", "packageDirectory", "Connector package directory is invalid (" + exception.GetType().Name + ").");
            return Failed(errors);
        }

        if (!Directory.Exists(fullPackageDirectory))
        {
            AddError(errors, "package_directory_not_found", "packageDirectory", "Connector package directory does not exist.");
            return Failed(errors);
        }

        var manifestPath = Path.Combine(fullPackageDirectory, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            AddError(errors, "manifest_not_found", ManifestFileName, "Connector package manifest was not found.");
            return Failed(errors);
        }

        ConnectorManifest? manifest;
        try
        {
            // Exceptions outside the filtered types are not caught here and propagate to the
            // caller.
            manifest = JsonSerializer.Deserialize<ConnectorManifest>(
                File.ReadAllText(manifestPath),
                ConnectorManifestSchema.CreateSerializerOptions());
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            AddError(errors, "invalid_manifest_json", ManifestFileName, "Connector manifest could not be read (" + exception.GetType().Name + ").");
            return Failed(errors);
        }

        // A manifest whose JSON is the literal null deserializes to null without throwing, so it
        // needs its own check.
        if (manifest == null)
        {
            AddError(errors, "null_manifest", ManifestFileName, "Connector manifest cannot be null.");
            return Failed(errors);
        }

        // The fallback can throw InvalidOperationException when the contracts assembly has no
        // usable version, and Validate does not catch it.
        var sharedAssemblies = hostSharedAssemblies ?? GetHostSharedAssemblyVersions();
        var manifestValidation = ConnectorManifestValidator.Validate(manifest, new ConnectorHostCompatibility
        {
            HostApiVersion = hostApiVersion,
            Configuration = configuration,
            AvailableCapabilities = availableCapabilities,
            AvailablePackages = availablePackages ?? Array.Empty<AvailableConnectorPackage>(),
            SharedAssemblies = sharedAssemblies
        });
        // These errors are copied before IsValid is checked, so they come before all file-level
        // errors. Any error copied here also makes the final count check fail.
        foreach (var error in manifestValidation.Errors)
        {
            AddError(errors, error.Code, error.Path, error.Message);
        }
        // The later checks depend on EntryAssembly, EntryType, SharedAssemblies and
        // PackageDependencies, so an invalid manifest stops validation here.
        if (!manifestValidation.IsValid)
        {
            return Failed(errors);
        }

        // A missing entry assembly is recorded but does not return, so the deps.json,
        // shared-assembly and private-assembly checks still run and report in the same result.
        var entryAssemblyPath = Path.Combine(fullPackageDirectory, manifest.EntryAssembly);
        if (!File.Exists(entryAssemblyPath))
        {
            AddError(errors, "entry_assembly_not_found", "entryAssembly", $"Entry assembly '{manifest.EntryAssembly}' was not found in the connector package.");
        }

        // deps.json is expected next to the entry assembly with the same base name. For example,
        // "Foo.Connector.dll" becomes "Foo.Connector.deps.json".
        var dependencyManifestPath = Path.ChangeExtension(entryAssemblyPath, ".deps.json");
        // Becomes true only when deps.json exists and its size is within the limit. Any check that
        // parses the file waits on this flag.
        var dependencyManifestInspectable = false;
        if (!File.Exists(dependencyManifestPath))
        {
            AddError(errors, "dependency_manifest_not_found", "entryAssembly", $"Dependency manifest '{Path.GetFileName(dependencyManifestPath)}' was not found in the connector package.");
        }
        else
        {
            try
            {
                // The size comes from file information, so an oversized file is never read. With
                // the default limit, a 16,777,217-byte file is rejected and a 16,777,216-byte file
                // passes.
                var manifestLength = new FileInfo(dependencyManifestPath).Length;
                if (manifestLength > maxDependencyManifestBytes)
                {
                    AddError(errors, "dependency_manifest_size_exceeded", Path.GetFileName(dependencyManifestPath), "Connector dependency manifest exceeds the preflight size limit.");
                }
                else
                {
                    dependencyManifestInspectable = true;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                AddError(errors, "invalid_dependency_manifest", Path.GetFileName(dependencyManifestPath), "Connector dependency manifest could not be inspected (" + exception.GetType().Name + ").");
            }
        }

        // Null entries and blank names are dropped and a trailing ".dll" is stripped. The
        // comparison ignores case, so "Foo.Bar.dll" and "foo.bar" become one entry.
        var sharedNames = manifest.SharedAssemblies
            .Where(static item => item != null)
            .Select(static item => GetSimpleAssemblyName(item.Name))
            .Where(static name => name != null)
            .Select(static name => name!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Runs regardless of earlier file errors, so bundled shared assemblies are reported even
        // when the entry assembly is missing.
        ValidateSharedAssembliesAreNotBundled(fullPackageDirectory, sharedNames, errors);
        // Each declared path is joined to the package directory, and only whether the file exists
        // is checked.
        foreach (var privateAssembly in manifest.PrivateAssemblies.Where(static value => value != null))
        {
            if (!File.Exists(Path.Combine(fullPackageDirectory, privateAssembly)))
            {
                AddError(errors, "private_assembly_not_found", "privateAssemblies", $"Declared private assembly '{privateAssembly}' was not found in the connector package.");
            }
        }

        // The entry-point check is skipped only when deps.json exists but failed the size or
        // inspection check. That failure is already recorded.
        if (File.Exists(entryAssemblyPath))
        {
            // The entry-point check builds a resolver that reads deps.json, so it also waits for
            // the size check to pass.
            if (dependencyManifestInspectable || !File.Exists(dependencyManifestPath))
            {
                ValidateEntryPointMetadata(entryAssemblyPath, manifest.EntryType, errors);
            }
            // Reads only the entry assembly's own reference table and needs no resolver, so it
            // runs whether or not deps.json is usable.
            RejectHostImplementationReferences(entryAssemblyPath, errors);
        }
        // Needs the parsed deps.json, so it also requires the size check to have passed.
        if (File.Exists(entryAssemblyPath) && dependencyManifestInspectable)
        {
            ValidateManagedDependencyClosure(
                entryAssemblyPath,
                dependencyManifestPath,
                manifest.PackageDependencies,
                sharedNames,
                errors);
        }

        // An error from any step, including one from a manifest validator that reported valid,
        // blocks the package.
        if (errors.Count > 0)
        {
            return Failed(errors);
        }

        // Carries the full directory path and the same shared-name set that the checks used.
        var package = new ConnectorPluginPackage(
            fullPackageDirectory,
            entryAssemblyPath,
            manifest,
            manifestValidation.EffectiveConfiguration,
            manifestValidation.ApplicableCapabilityRequirements,
            sharedNames);
        // The error list is empty at this point, and it is returned as a read-only wrapper.
        return new ConnectorPluginPreflightResult(package, errors.AsReadOnly());
    }

    /// <summary>
    /// Parses deps.json, checks bundled package versions against its "libraries" section, then
    /// visits every library in every target. For each library it validates the plain runtime assets
    /// and the runtime-specific assets. One checkedNames set spans all targets, so an assembly
    /// listed under several targets or libraries is resolved and scanned only once.
    /// </summary>
    private static void ValidateManagedDependencyClosure(
        string entryAssemblyPath,
        string dependencyFilePath,
        IReadOnlyList<PackageDependencyManifest> packageDependencies,
        IReadOnlySet<string> sharedNames,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        JsonDocument dependencyDocument;
        try
        {
            // The whole file is read into memory. Its size is bounded by the earlier limit check.
            dependencyDocument = JsonDocument.Parse(File.ReadAllText(dependencyFilePath));
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            AddError(errors, "invalid_dependency_manifest", Path.GetFileName(dependencyFilePath), "Connector dependency manifest could not be read (" + exception.GetType().Name + ").");
            return;
        }

        // Disposes the parsed document after the walk. Every JsonElement used below is valid only
        // until then.
        using (dependencyDocument)
        {
            var root = dependencyDocument.RootElement;
            if (!root.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Object)
            {
                AddError(errors, "invalid_dependency_manifest", Path.GetFileName(dependencyFilePath), "Connector dependency manifest does not contain runtime targets.");
                return;
            }

            // Runs before the resolver is created, so its errors stay recorded even if resolver
            // creation fails next.
            ValidateBundledPrivateDependencies(root, packageDependencies, Path.GetFileName(dependencyFilePath), errors);

            AssemblyDependencyResolver dependencyResolver;
            try
            {
                // The resolver reads the deps.json found next to the entry assembly. This is the
                // same file parsed above.
                dependencyResolver = new AssemblyDependencyResolver(entryAssemblyPath);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                AddError(errors, "invalid_dependency_manifest", Path.GetFileName(dependencyFilePath), "Connector dependency resolver could not be created (" + exception.GetType().Name + ").");
                return;
            }
            var packageDirectory = Path.GetDirectoryName(entryAssemblyPath)!;
            // The entry assembly's own simple name is added first, so its entry in deps.json is
            // not treated as a dependency. For example, "Foo.Connector" is skipped.
            var checkedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.GetFileNameWithoutExtension(entryAssemblyPath)
            };
            // Targets and libraries that are not JSON objects are skipped without an error.
            foreach (var target in targets.EnumerateObject())
            {
                if (target.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var library in target.Value.EnumerateObject())
                {
                    if (library.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    ValidateRuntimeAssets(
                        library.Value,
                        "runtime",
                        packageDirectory,
                        dependencyResolver,
                        sharedNames,
                        checkedNames,
                        errors);
                    ValidateRuntimeTargets(
                        library.Value,
                        packageDirectory,
                        dependencyResolver,
                        sharedNames,
                        checkedNames,
                        errors);
                }
            }
        }
    }

    /// <summary>
    /// Builds a map from package id to resolved versions using the "libraries" keys, which take the
    /// form "id/version". It then requires each bundled dependency to appear with exactly one
    /// version inside its declared range. Entries that are null, not bundled, have a blank id or
    /// have no range are left alone here.
    /// </summary>
    private static void ValidateBundledPrivateDependencies(
        JsonElement dependencyRoot,
        IReadOnlyList<PackageDependencyManifest> packageDependencies,
        string dependencyFileName,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        if (!dependencyRoot.TryGetProperty("libraries", out var libraries) || libraries.ValueKind != JsonValueKind.Object)
        {
            AddError(errors, "invalid_dependency_manifest", dependencyFileName, "Connector dependency manifest does not contain package identities.");
            return;
        }

        // Ids are compared without regard to case, so ids that differ only in case share one
        // version list.
        var identitiesById = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var library in libraries.EnumerateObject())
        {
            // The split is at the last slash. "Foo.Bar/1.2.3" gives the id "Foo.Bar" and the
            // version "1.2.3". A key with no slash (index -1), a leading slash or a trailing slash
            // is skipped.
            var separator = library.Name.LastIndexOf('/');
            if (separator <= 0 || separator == library.Name.Length - 1)
            {
                continue;
            }
            var packageId = library.Name[..separator];
            var version = library.Name[(separator + 1)..];
            if (!identitiesById.TryGetValue(packageId, out var versions))
            {
                versions = new List<string>();
                identitiesById.Add(packageId, versions);
            }
            // Versions are appended without removing duplicates, so an id listed twice gives a
            // count of two and is reported as ambiguous.
            versions.Add(version);
        }

        for (var dependencyIndex = 0; dependencyIndex < packageDependencies.Count; dependencyIndex++)
        {
            var dependency = packageDependencies[dependencyIndex];
            if (dependency == null
                || dependency.Kind != ConnectorPackageDependencyKind.Bundled
                || string.IsNullOrWhiteSpace(dependency.PackageId)
                || dependency.VersionRange == null)
            {
                continue;
            }
            // The index is the dependency's position in the original list, with null and skipped
            // entries still counted.
            var path = $"packageDependencies[{dependencyIndex}]";
            if (!identitiesById.TryGetValue(dependency.PackageId, out var versions) || versions.Count == 0)
            {
                AddError(errors, "bundled_dependency_not_found", path, $"Bundled private package '{dependency.PackageId}' was not found in the dependency manifest.");
                continue;
            }
            // When two versions are found, neither is chosen and an error is recorded.
            if (versions.Count != 1)
            {
                AddError(errors, "ambiguous_bundled_dependency", path, $"Bundled private package '{dependency.PackageId}' has more than one resolved version.");
                continue;
            }
            // The error path points at the dependency's range, for example
            // "packageDependencies[2].versionRange".
            if (!ConnectorSemanticVersion.IsInRange(versions[0], dependency.VersionRange))
            {
                AddError(errors, "incompatible_bundled_dependency", path + ".versionRange", $"Bundled private package '{dependency.PackageId}' version '{versions[0]}' is outside the declared range.");
            }
        }
    }

    /// <summary>
    /// Reads the entry assembly's metadata without loading it. It finds the entry type by its exact
    /// namespace-qualified name and requires the type to be public and concrete. The type must also
    /// reach the plugin interface from the contracts assembly, directly or through interfaces and
    /// base types in package assemblies. Finally, it must have a public instance constructor whose
    /// one parameter is the contracts assembly's ConnectorIdentity. Type names are built from
    /// namespace and name only, and nested types fail the visibility test because their flag is
    /// NestedPublic, not Public.
    /// </summary>
    internal static void ValidateEntryPointMetadata(
        string entryAssemblyPath,
        string entryTypeName,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        try
        {
            using var stream = File.OpenRead(entryAssemblyPath);
            using var peReader = new PEReader(stream);
            if (!peReader.HasMetadata)
            {
                AddError(errors, "invalid_entry_assembly", "entryAssembly", "Connector entry assembly does not contain managed metadata.");
                return;
            }

            var metadata = peReader.GetMetadataReader();
            // TypeDefinitionHandle is a struct, so FirstOrDefault returns the default handle when
            // nothing matches, and that handle reports IsNil.
            var entryTypeHandle = metadata.TypeDefinitions.FirstOrDefault(handle =>
            {
                var type = metadata.GetTypeDefinition(handle);
                return string.Equals(GetFullTypeName(metadata, type), entryTypeName, StringComparison.Ordinal);
            });
            if (entryTypeHandle.IsNil)
            {
                AddError(errors, "entry_type_not_found", "entryType", $"Connector entry type '{entryTypeName}' was not found in the entry assembly.");
                return;
            }

            var entryType = metadata.GetTypeDefinition(entryTypeHandle);
            // Interfaces and static classes carry the Abstract flag in metadata, so both are
            // rejected here as well.
            if ((entryType.Attributes & TypeAttributes.VisibilityMask) != TypeAttributes.Public ||
                (entryType.Attributes & TypeAttributes.Abstract) != 0)
            {
                AddError(errors, "invalid_entry_type", "entryType", "Connector entry type must be public and concrete.");
            }

            // This resolver is separate from the one in ValidateManagedDependencyClosure. It is
            // used only to follow base types and interfaces into package assemblies.
            var resolver = new AssemblyDependencyResolver(entryAssemblyPath);
            if (!ImplementsConnectorPlugin(
                    entryAssemblyPath,
                    metadata,
                    entryTypeHandle,
                    resolver,
                    Path.GetDirectoryName(entryAssemblyPath)!,
                    new HashSet<string>(StringComparer.Ordinal)))
            {
                AddError(errors, "invalid_entry_type", "entryType", $"Connector entry type must implement '{typeof(IConnectorPlugin).FullName}'.");
            }

            // Only constructors that are named ".ctor", public and non-static are considered, and
            // exactly one parameter is required.
            var hasIdentityConstructor = entryType.GetMethods().Any(methodHandle =>
            {
                var method = metadata.GetMethodDefinition(methodHandle);
                if (!string.Equals(metadata.GetString(method.Name), ".ctor", StringComparison.Ordinal) ||
                    (method.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public ||
                    (method.Attributes & MethodAttributes.Static) != 0)
                {
                    return false;
                }

                // Parameter types decode to "scope|Namespace.Name", for example
                // "SolleVia.DataAgent.ConnectorContracts|" plus the identity type's full name, so
                // the assembly name is part of the match and a same-named type from elsewhere is
                // rejected.
                var signature = method.DecodeSignature(MetadataTypeNameProvider.Instance, null);
                return signature.ParameterTypes.Length == 1 &&
                    string.Equals(
                        signature.ParameterTypes[0],
                        "SolleVia.DataAgent.ConnectorContracts|" + typeof(ConnectorIdentity).FullName,
                        StringComparison.Ordinal);
            });
            if (!hasIdentityConstructor)
            {
                AddError(errors, "missing_entry_constructor", "entryType", $"Connector entry type must have a public constructor accepting '{typeof(ConnectorIdentity).FullName}'.");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException or InvalidOperationException or ArgumentException)
        {
            // When an exception stops the method partway, the errors already added stay recorded,
            // this one is added, and the remaining entry-point checks in this method are skipped.
            AddError(errors, "invalid_entry_assembly", "entryAssembly", "Connector entry-point metadata could not be read (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Searches depth-first, trying every declared interface first and then the base type. The
    /// visited key joins the assembly's full path and the type's metadata token, so equal tokens in
    /// different assemblies stay distinct. A type seen before returns false, which ends cycles and
    /// skips work already done.
    /// </summary>
    private static bool ImplementsConnectorPlugin(
        string assemblyPath,
        MetadataReader metadata,
        TypeDefinitionHandle typeHandle,
        AssemblyDependencyResolver dependencyResolver,
        string packageDirectory,
        ISet<string> visited)
    {
        // For example, the fifth row of the TypeDef table has token 0x02000005. That token is
        // written in decimal as 33554437 after the path and the separator character.
        var key = Path.GetFullPath(assemblyPath) + "\u001F" + MetadataTokens.GetToken(typeHandle);
        if (!visited.Add(key))
        {
            return false;
        }

        var definition = metadata.GetTypeDefinition(typeHandle);
        // An interface handle may be a definition, a reference or a specification. The
        // EntityHandle overload sorts them, and a specification such as a generic instantiation
        // counts as not implementing.
        foreach (var implementationHandle in definition.GetInterfaceImplementations())
        {
            var implementation = metadata.GetInterfaceImplementation(implementationHandle);
            if (ImplementsConnectorPlugin(
                    assemblyPath,
                    metadata,
                    implementation.Interface,
                    dependencyResolver,
                    packageDirectory,
                    visited))
            {
                return true;
            }
        }

        // Interfaces and System.Object have a nil base type, which ends the chain with false.
        return ImplementsConnectorPlugin(
            assemblyPath,
            metadata,
            definition.BaseType,
            dependencyResolver,
            packageDirectory,
            visited);
    }

    /// <summary>
    /// Sorts a handle. A nil handle gives false, and a reference to the contracts interface gives
    /// true. A definition is searched in the same assembly, and a reference to another assembly is
    /// followed only when it resolves to a file inside the package. Any other handle, such as a
    /// type specification, gives false.
    /// </summary>
    private static bool ImplementsConnectorPlugin(
        string assemblyPath,
        MetadataReader metadata,
        EntityHandle typeHandle,
        AssemblyDependencyResolver dependencyResolver,
        string packageDirectory,
        ISet<string> visited)
    {
        if (typeHandle.IsNil)
        {
            return false;
        }
        if (IsContractsType(metadata, typeHandle, typeof(IConnectorPlugin).FullName!))
        {
            return true;
        }
        if (typeHandle.Kind == HandleKind.TypeDefinition)
        {
            return ImplementsConnectorPlugin(
                assemblyPath,
                metadata,
                (TypeDefinitionHandle)typeHandle,
                dependencyResolver,
                packageDirectory,
                visited);
        }
        if (typeHandle.Kind != HandleKind.TypeReference)
        {
            return false;
        }

        var reference = metadata.GetTypeReference((TypeReferenceHandle)typeHandle);
        // A reference to a nested type has another type reference as its scope, so it stops here
        // with false.
        if (reference.ResolutionScope.Kind != HandleKind.AssemblyReference)
        {
            return false;
        }

        var assemblyReference = metadata.GetAssemblyReference((AssemblyReferenceHandle)reference.ResolutionScope);
        string? referencedPath;
        try
        {
            // Resolves through deps.json by simple name and version. Resolution failures count as
            // not implementing and record no error.
            referencedPath = dependencyResolver.ResolveAssemblyToPath(
                new AssemblyName(metadata.GetString(assemblyReference.Name))
                {
                    Version = assemblyReference.Version
                });
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or FileLoadException or BadImageFormatException)
        {
            return false;
        }
        // Assemblies outside the package, such as framework or host assemblies, are never opened.
        // An interface reached only through an outside base class is therefore not found.
        if (referencedPath == null || !File.Exists(referencedPath) || !IsWithinDirectory(referencedPath, packageDirectory))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(referencedPath);
            using var peReader = new PEReader(stream);
            if (!peReader.HasMetadata)
            {
                return false;
            }

            var referencedMetadata = peReader.GetMetadataReader();
            // Only TypeDefinitions of the referenced assembly are searched, so a type that has
            // been forwarded elsewhere is not found.
            var referencedTypeName = GetFullTypeName(metadata, reference);
            var referencedTypeHandle = referencedMetadata.TypeDefinitions.FirstOrDefault(handle =>
                string.Equals(
                    GetFullTypeName(referencedMetadata, referencedMetadata.GetTypeDefinition(handle)),
                    referencedTypeName,
                    StringComparison.Ordinal));
            // Passes the referenced assembly's path, so visited keys for its types are distinct
            // from those in the entry assembly.
            return !referencedTypeHandle.IsNil && ImplementsConnectorPlugin(
                referencedPath,
                referencedMetadata,
                referencedTypeHandle,
                dependencyResolver,
                packageDirectory,
                visited);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists every file in the package tree, subfolders included. It reports one error per distinct
    /// shared name found as a ".dll", ignoring case. For example, "Foo.dll" at the root and
    /// "runtimes/x/Foo.DLL" together give a single error for "Foo".
    /// </summary>
    private static void ValidateSharedAssembliesAreNotBundled(
        string packageDirectory,
        IReadOnlySet<string> sharedNames,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        string[] files;
        try
        {
            files = Directory.GetFiles(packageDirectory, "*", SearchOption.AllDirectories);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AddError(errors, "package_scan_failed", "packageDirectory", "Connector package contents could not be scanned (" + exception.GetType().Name + ").");
            return;
        }
        foreach (var bundledName in files
                     .Where(path => string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase))
                     .Select(Path.GetFileNameWithoutExtension)
                     .Where(name => name != null && sharedNames.Contains(name!))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Cast<string>())
        {
            AddError(errors, "bundled_shared_assembly", "sharedAssemblies", $"Host-shared assembly '{bundledName}' must not be bundled in the connector package.");
        }
    }

    /// <summary>
    /// Matches only a TypeReference whose namespace-qualified name equals fullName and whose scope
    /// is the assembly named exactly as the contracts assembly. A same-named TypeDefinition inside
    /// the package never matches.
    /// </summary>
    private static bool IsContractsType(
        MetadataReader metadata,
        EntityHandle handle,
        string fullName)
    {
        if (handle.Kind != HandleKind.TypeReference)
        {
            return false;
        }

        var reference = metadata.GetTypeReference((TypeReferenceHandle)handle);
        if (!string.Equals(GetFullTypeName(metadata, reference), fullName, StringComparison.Ordinal) ||
            reference.ResolutionScope.Kind != HandleKind.AssemblyReference)
        {
            return false;
        }

        var assemblyReference = metadata.GetAssemblyReference((AssemblyReferenceHandle)reference.ResolutionScope);
        return string.Equals(
            metadata.GetString(assemblyReference.Name),
            "SolleVia.DataAgent.ConnectorContracts",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Namespace "A.B" with name "C" gives "A.B.C", and an empty namespace gives just "C". A nested
    /// type has an empty namespace, so it yields only its own name.
    /// </summary>
    private static string GetFullTypeName(MetadataReader metadata, TypeDefinition definition)
    {
        var name = metadata.GetString(definition.Name);
        var namespaceName = metadata.GetString(definition.Namespace);
        return string.IsNullOrEmpty(namespaceName) ? name : namespaceName + "." + name;
    }

    private static string GetFullTypeName(MetadataReader metadata, TypeReference reference)
    {
        var name = metadata.GetString(reference.Name);
        var namespaceName = metadata.GetString(reference.Namespace);
        return string.IsNullOrEmpty(namespaceName) ? name : namespaceName + "." + name;
    }

    /// <summary>
    /// Each key of the library's property object is an asset path. These paths are checked in their
    /// published form, with preservePackagePath false.
    /// </summary>
    private static void ValidateRuntimeAssets(
        JsonElement library,
        string propertyName,
        string packageDirectory,
        AssemblyDependencyResolver resolver,
        IReadOnlySet<string> sharedNames,
        ISet<string> checkedNames,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        if (!library.TryGetProperty(propertyName, out var assets) || assets.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var asset in assets.EnumerateObject())
        {
            ValidateManagedAsset(
                asset.Name,
                false,
                packageDirectory,
                resolver,
                sharedNames,
                checkedNames,
                errors);
        }
    }

    /// <summary>
    /// Only entries whose assetType is "runtime" are checked, so native and resource entries are
    /// skipped. Their keys, such as "runtimes/x/lib/tfm/Foo.dll", keep their full path in the
    /// publish output, so preservePackagePath is true.
    /// </summary>
    private static void ValidateRuntimeTargets(
        JsonElement library,
        string packageDirectory,
        AssemblyDependencyResolver resolver,
        IReadOnlySet<string> sharedNames,
        ISet<string> checkedNames,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        if (!library.TryGetProperty("runtimeTargets", out var runtimeTargets) ||
            runtimeTargets.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var runtimeTarget in runtimeTargets.EnumerateObject())
        {
            if (runtimeTarget.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (!runtimeTarget.Value.TryGetProperty("assetType", out var assetType) ||
                !string.Equals(assetType.GetString(), "runtime", StringComparison.Ordinal))
            {
                continue;
            }

            ValidateManagedAsset(
                runtimeTarget.Name,
                true,
                packageDirectory,
                resolver,
                sharedNames,
                checkedNames,
                errors);
        }
    }

    /// <summary>
    /// Ignores non-dll assets, as well as shared, platform and already-checked names. It resolves
    /// the rest through deps.json and accepts the result only if it is an existing file inside the
    /// package with exactly matching path casing. Otherwise it tries the asset's published
    /// location. If neither is found it records missing_private_dependency, and otherwise it scans
    /// the file for host references.
    /// </summary>
    private static void ValidateManagedAsset(
        string assetPath,
        bool preservePackagePath,
        string packageDirectory,
        AssemblyDependencyResolver resolver,
        IReadOnlySet<string> sharedNames,
        ISet<string> checkedNames,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        if (!assetPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string fileName;
        try
        {
            fileName = Path.GetFileNameWithoutExtension(assetPath);
        }
        catch (Exception exception) when (IsInvalidPathException(exception))
        {
            AddInvalidDependencyAssetError(errors, exception);
            return;
        }
        // checkedNames.Add comes last, so shared and platform names are not recorded. A name is
        // marked as checked before it is resolved, so an unresolvable name is reported only once.
        if (string.IsNullOrWhiteSpace(fileName) || sharedNames.Contains(fileName) ||
            IsPlatformAssembly(fileName) || !checkedNames.Add(fileName))
        {
            return;
        }

        string? resolvedPath;
        try
        {
            // Only the simple name is passed. The resolver looks the assembly up in its deps.json
            // by that name, with no version.
            resolvedPath = resolver.ResolveAssemblyToPath(new AssemblyName(fileName));
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException or BadImageFormatException)
        {
            resolvedPath = null;
        }
        if (resolvedPath != null)
        {
            try
            {
                resolvedPath = Path.GetFullPath(resolvedPath);
            }
            catch (Exception exception) when (IsInvalidPathException(exception))
            {
                AddInvalidDependencyAssetError(errors, exception);
                return;
            }
            // File.Exists can match a path whose casing differs on a case-insensitive file system.
            // The casing walk rejects such a match so that the package layout is the same on every
            // platform.
            if (!File.Exists(resolvedPath) ||
                !IsWithinDirectory(resolvedPath, packageDirectory) ||
                !HasExactPathCasing(packageDirectory, resolvedPath))
            {
                resolvedPath = null;
            }
        }
        if (resolvedPath == null)
        {
            // Used only when the resolver path was missing or rejected.
            var relativeAssetPath = GetPublishedRuntimeAssetPath(assetPath, preservePackagePath);
            if (relativeAssetPath == null)
            {
                AddError(
                    errors,
                    "invalid_dependency_asset",
                    "packageDependencies",
                    "Managed dependency asset path is invalid.");
                return;
            }
            string packageRuntimeCandidate;
            try
            {
                packageRuntimeCandidate = Path.GetFullPath(Path.Combine(
                    packageDirectory,
                    relativeAssetPath.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception exception) when (IsInvalidPathException(exception))
            {
                AddInvalidDependencyAssetError(errors, exception);
                return;
            }
            if (IsWithinDirectory(packageRuntimeCandidate, packageDirectory) &&
                File.Exists(packageRuntimeCandidate) &&
                HasExactPathCasing(packageDirectory, packageRuntimeCandidate))
            {
                resolvedPath = packageRuntimeCandidate;
            }
        }
        // Both lookup routes end here. Either a verified file path remains, or the dependency is
        // reported as missing.
        if (resolvedPath == null || !File.Exists(resolvedPath))
        {
            AddError(errors, "missing_private_dependency", "packageDependencies", $"Managed dependency '{fileName}.dll' cannot be resolved from the connector package.");
            return;
        }

        // Also scans each private dependency, so a reference to the host implementation hidden in
        // any bundled assembly is caught. The error uses that assembly's file name as its path.
        RejectHostImplementationReferences(resolvedPath, errors);
    }

    /// <summary>
    /// Maps a deps.json asset path to its location relative to the publish output, or returns null
    /// when the path is unsafe. It rejects empty paths, backslashes, a leading slash, and empty,
    /// ".", ".." or colon-containing segments, so a trailing or doubled slash is rejected too.
    /// Without preservation it drops the first "lib" and the segment after it: "lib/tfm/Foo.dll"
    /// gives "Foo.dll", and "lib/tfm/de/Foo.resources.dll" gives "de/Foo.resources.dll".
    /// </summary>
    private static string? GetPublishedRuntimeAssetPath(
        string assetPath,
        bool preservePackagePath)
    {
        if (string.IsNullOrWhiteSpace(assetPath) || assetPath.Contains('\\') ||
            assetPath.StartsWith('/'))
        {
            return null;
        }
        var segments = assetPath.Split('/');
        if (segments.Any(segment =>
                segment == string.Empty
                || segment == "."
                || segment == ".."
                || segment.Contains(':')))
        {
            return null;
        }
        if (preservePackagePath)
        {
            return string.Join('/', segments);
        }
        // The condition index + 2 < length means "lib" is used only when at least one segment
        // follows the framework folder. "x/lib/Foo.dll" fails this, so it falls back to its last
        // segment, "Foo.dll".
        for (var index = 0; index + 2 < segments.Length; index++)
        {
            if (!string.Equals(segments[index], "lib", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return string.Join('/', segments[(index + 2)..]);
        }
        return segments[^1];
    }

    /// <summary>
    /// Walks from the package directory one segment at a time, and each segment must name an actual
    /// entry exactly (ordinal). For example, with a real folder "lib", the candidate
    /// "/pkg/Lib/Foo.dll" fails even where the file system finds it. The final entry must be a
    /// file, and a path outside the package fails at once.
    /// </summary>
    private static bool HasExactPathCasing(string packageDirectory, string candidatePath)
    {
        var relativePath = Path.GetRelativePath(packageDirectory, candidatePath);
        if (relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relativePath))
        {
            return false;
        }
        var current = packageDirectory;
        try
        {
            foreach (var segment in relativePath.Split(Path.DirectorySeparatorChar))
            {
                var actual = Directory.EnumerateFileSystemEntries(current)
                    .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), segment, StringComparison.Ordinal));
                if (actual == null)
                {
                    return false;
                }
                current = actual;
            }
            return File.Exists(current);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The same exception kinds that Path.GetFullPath is filtered for in Validate.
    /// </summary>
    private static bool IsInvalidPathException(Exception exception)
    {
        return exception is ArgumentException or NotSupportedException or PathTooLongException;
    }

    private static void AddInvalidDependencyAssetError(
        ICollection<ConnectorPluginPreflightError> errors,
        Exception exception)
    {
        AddError(
            errors,
            "invalid_dependency_asset",
            "packageDependencies",
            "Managed dependency asset path is invalid (" + exception.GetType().Name + ").");
    }

    /// <summary>
    /// Opens the assembly's metadata and looks for an assembly reference named after the host
    /// implementation, ignoring case. A PE file without managed metadata, such as a native dll,
    /// passes silently. A file that cannot be read or is not a valid PE image records
    /// invalid_managed_assembly instead.
    /// </summary>
    private static void RejectHostImplementationReferences(
        string assemblyPath,
        ICollection<ConnectorPluginPreflightError> errors)
    {
        try
        {
            using var stream = File.OpenRead(assemblyPath);
            using var peReader = new PEReader(stream);
            if (!peReader.HasMetadata)
            {
                return;
            }
            var metadata = peReader.GetMetadataReader();
            foreach (var handle in metadata.AssemblyReferences)
            {
                var reference = metadata.GetAssemblyReference(handle);
                var name = metadata.GetString(reference.Name);
                // Any reference to the host assembly named "ObmeNo" is reported once per
                // assembly, since one hit is enough.
                if (string.Equals(name, "ObmeNo", StringComparison.OrdinalIgnoreCase))
                {
                    AddError(
                        errors,
                        "host_implementation_reference",
                        Path.GetFileName(assemblyPath),
                        $"Private assembly '{Path.GetFileName(assemblyPath)}' references the host implementation assembly.");
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            AddError(errors, "invalid_managed_assembly", Path.GetFileName(assemblyPath), "Managed assembly metadata could not be read (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Maps each assembly loaded in the default context to a three-part version. Names are compared
    /// without regard to case, and a later duplicate overwrites an earlier one. The contracts entry
    /// is then set from the plugin interface's own assembly, and if that assembly has no version
    /// this throws instead of leaving the entry out.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> GetHostSharedAssemblyVersions()
    {
        var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assembly in AssemblyLoadContext.Default.Assemblies)
        {
            var name = assembly.GetName().Name;
            var version = GetSemanticVersion(assembly);
            if (!string.IsNullOrWhiteSpace(name) && version != null)
            {
                versions[name] = version;
            }
        }

        versions["SolleVia.DataAgent.ConnectorContracts"] =
            GetSemanticVersion(typeof(IConnectorPlugin).Assembly)
            ?? throw new InvalidOperationException("The contracts assembly does not expose a semantic version.");
        return versions;
    }

    private static string? GetSemanticVersion(Assembly assembly)
    {
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var semantic = informational?.Split('+', 2)[0];
        if (IsThreePartVersion(semantic))
        {
            return semantic;
        }

        var version = assembly.GetName().Version;
        return version == null ? null : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static bool IsThreePartVersion(string? value)
    {
        return value?.Split('-', 2)[0].Split('.').Length == 3;
    }

    private static bool IsPlatformAssembly(string simpleName)
    {
        return PlatformAssemblyNames.Contains(simpleName);
    }

    /// <summary>
    /// Only the top-level runtime directory is scanned, and names are compared without regard to
    /// case.
    /// </summary>
    private static IReadOnlySet<string> GetPlatformAssemblyNames()
    {
        var runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
        return Directory.EnumerateFiles(runtimeDirectory, "*.dll", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(static name => name != null)
            .Select(static name => name!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips only a trailing ".dll", ignoring case, so "Foo.Bar.DLL" gives "Foo.Bar" and other
    /// extensions stay as written. A blank value gives null.
    /// </summary>
    private static string? GetSimpleAssemblyName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        return value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? value[..^4]
            : value;
    }

    /// <summary>
    /// path must already be a full path. The separator is appended so that "/pkg-other/a.dll" is
    /// not counted as inside "/pkg", and the directory itself is not counted as inside either. The
    /// comparison ignores case only on Windows.
    /// </summary>
    private static bool IsWithinDirectory(string path, string directory)
    {
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return path.StartsWith(fullDirectory + Path.DirectorySeparatorChar, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    /// <summary>
    /// A null package is what makes IsValid false, whatever the error list holds.
    /// </summary>
    private static ConnectorPluginPreflightResult Failed(IReadOnlyList<ConnectorPluginPreflightError> errors)
    {
        return new ConnectorPluginPreflightResult(null, errors);
    }

    private static void AddError(
        ICollection<ConnectorPluginPreflightError> errors,
        string code,
        string path,
        string message)
    {
        errors.Add(new ConnectorPluginPreflightError(code, path, message));
    }

    /// <summary>
    /// Turns a decoded signature into a string so that constructor parameters can be compared as
    /// text. A referenced type becomes "assembly|Namespace.Name", and a type defined in the same
    /// module becomes "|Namespace.Name". A local type therefore never matches the
    /// contracts-prefixed string. Generic instantiations are written as "Type&lt;args&gt;".
    /// </summary>
    private sealed class MetadataTypeNameProvider :
        ISignatureTypeProvider<string, object?>,
        IConstructedTypeProvider<string>,
        ISZArrayTypeProvider<string>,
        ISimpleTypeProvider<string>
    {
        /// <summary>
        /// The provider holds no state, so one shared instance serves every decode.
        /// </summary>
        public static MetadataTypeNameProvider Instance { get; } = new();

        public string GetArrayType(string elementType, ArrayShape shape)
        {
            return elementType + "[" + shape.Rank + "]";
        }

        public string GetByReferenceType(string elementType)
        {
            // A ref, out or in parameter gains "&", so it can never equal the plain identity type
            // string.
            return elementType + "&";
        }

        public string GetFunctionPointerType(MethodSignature<string> signature)
        {
            return "function-pointer";
        }

        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments)
        {
            return genericType + "<" + string.Join(",", typeArguments) + ">";
        }

        public string GetGenericMethodParameter(object? genericContext, int index)
        {
            return "!!" + index;
        }

        public string GetGenericTypeParameter(object? genericContext, int index)
        {
            return "!" + index;
        }

        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired)
        {
            // Custom modifiers are dropped, so a modified type compares as its underlying type.
            return unmodifiedType;
        }

        public string GetPinnedType(string elementType)
        {
            return elementType;
        }

        public string GetPointerType(string elementType)
        {
            return elementType + "*";
        }

        public string GetPrimitiveType(PrimitiveTypeCode typeCode)
        {
            // Uses the enum member's name, for example PrimitiveTypeCode.Int32 gives "Int32".
            return typeCode.ToString();
        }

        public string GetSZArrayType(string elementType)
        {
            return elementType + "[]";
        }

        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            return "|" + GetFullTypeName(reader, reader.GetTypeDefinition(handle));
        }

        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            var reference = reader.GetTypeReference(handle);
            // Scopes other than an assembly reference, such as an enclosing type or a module, give
            // an empty assembly part, for example "|Name".
            var scope = reference.ResolutionScope.Kind == HandleKind.AssemblyReference
                ? reader.GetString(reader.GetAssemblyReference((AssemblyReferenceHandle)reference.ResolutionScope).Name)
                : "";
            return scope + "|" + GetFullTypeName(reader, reference);
        }

        public string GetTypeFromSpecification(MetadataReader reader, object? genericContext, TypeSpecificationHandle handle, byte rawTypeKind)
        {
            // Decodes the specification's own signature with this same provider, so generic
            // arguments are formatted by the same rules.
            return reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);
        }
    }
}
