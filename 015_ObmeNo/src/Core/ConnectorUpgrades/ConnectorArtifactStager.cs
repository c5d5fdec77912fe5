using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ObmeNo.Core.ConnectorPlugins;
using SolleVia.DataAgent.AgentPayload;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Downloads a connector package archive from its signed URL, checks its size and SHA-256 against
/// the release-set artifact, and publishes it under {root}/packages/{packageId}/{version}-{sha256}
/// beside the archive it came from. A published directory is later revalidated file by file
/// against that archive.
/// </summary>
internal sealed class ConnectorArtifactStager(HttpClient httpClient, ConnectorArtifactStagingLimits? limits = null)
    : IConnectorStagedPackageVerifier
{
    private const string ArchiveFileName = "package.zip";
    private readonly ConnectorArtifactStagingLimits _limits = limits ?? new ConnectorArtifactStagingLimits();

    public async Task<ConnectorArtifactStageResult> StageSignedAsync(
        ConnectorReleaseSetArtifact artifact,
        string stagingRoot,
        Uri signedUri,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        var packageDirectory = GetPackageDirectory(stagingRoot, artifact.PackageId, artifact.Version, artifact.Sha256);
        if (Directory.Exists(packageDirectory))
        {
            var existing = await VerifyExistingPackageAsync(
                artifact.PackageId, artifact.Version, artifact.Sha256, packageDirectory, cancellationToken).ConfigureAwait(false);
            return existing with { Reused = existing.IsSuccess };
        }
        if (artifact.SizeBytes <= 0 || artifact.SizeBytes > _limits.MaxArchiveBytes)
        {
            return Failed("artifact_size_invalid", "sizeBytes", "Connector artifact size is outside the staging limit.");
        }

        var temporaryDirectory = Path.Combine(Path.GetFullPath(stagingRoot), "staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
            var archivePath = Path.Combine(temporaryDirectory, ArchiveFileName);
            using (var response = await httpClient.GetAsync(signedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return Failed("artifact_download_failed", "artifactUri", $"Connector artifact download returned {(int)response.StatusCode}.");
                }
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // The declared size is the upper bound; a longer body is never written out in full.
                    if (total > artifact.SizeBytes)
                    {
                        return Failed("artifact_size_mismatch", "sizeBytes", "Connector artifact is larger than declared.");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
                if (total != artifact.SizeBytes)
                {
                    return Failed("artifact_size_mismatch", "sizeBytes", "Connector artifact size differs from the release set.");
                }
            }
            if (!string.Equals(await HashFileAsync(archivePath, cancellationToken).ConfigureAwait(false), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Failed("artifact_checksum_mismatch", "sha256", "Connector artifact checksum differs from the release set.");
            }

            var extracted = Path.Combine(temporaryDirectory, "package");
            var extraction = Extract(archivePath, extracted);
            if (extraction is not null)
            {
                return Failed("artifact_archive_invalid", "artifact", extraction);
            }
            File.Move(archivePath, Path.Combine(extracted, ArchiveFileName));
            var manifest = ReadManifest(extracted, artifact.PackageId, artifact.Version, out var manifestError);
            if (manifest is null)
            {
                return Failed("artifact_manifest_invalid", ConnectorPluginPreflight.ManifestFileName, manifestError!);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(packageDirectory)!);
            Directory.Move(extracted, packageDirectory);
            return new ConnectorArtifactStageResult(
                Artifact(artifact.PackageId, artifact.Version, artifact.Sha256, artifact.SizeBytes, manifest, artifact.BundledDependencies),
                packageDirectory,
                false,
                Array.Empty<ConnectorArtifactStageError>());
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return Failed("artifact_staging_failed", "artifact", "Connector artifact staging failed (" + exception.GetType().Name + ").");
        }
        finally
        {
            try { Directory.Delete(temporaryDirectory, recursive: true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public async Task<ConnectorArtifactStageResult> VerifyExistingPackageAsync(
        string packageId,
        string version,
        string sha256,
        string packageDirectory,
        CancellationToken cancellationToken = default)
    {
        var archivePath = Path.Combine(packageDirectory, ArchiveFileName);
        if (!File.Exists(archivePath))
        {
            return Failed("package_archive_missing", "packageDirectory", "The published package directory has no source archive.");
        }
        if (!string.Equals(await HashFileAsync(archivePath, cancellationToken).ConfigureAwait(false), sha256, StringComparison.OrdinalIgnoreCase))
        {
            return Failed("package_checksum_mismatch", "sha256", "The published package archive checksum differs from the selection.");
        }
        using (var archive = ZipFile.OpenRead(archivePath))
        {
            foreach (var entry in archive.Entries.Where(static entry => !string.IsNullOrEmpty(entry.Name)))
            {
                var path = Path.Combine(packageDirectory, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path) || new FileInfo(path).Length != entry.Length)
                {
                    return Failed("package_file_mismatch", entry.FullName, "A published package file differs from its archive.");
                }
                await using var expected = entry.Open();
                await using var actual = File.OpenRead(path);
                var expectedHash = await SHA256.HashDataAsync(expected, cancellationToken).ConfigureAwait(false);
                var actualHash = await SHA256.HashDataAsync(actual, cancellationToken).ConfigureAwait(false);
                if (!expectedHash.AsSpan().SequenceEqual(actualHash))
                {
                    return Failed("package_file_mismatch", entry.FullName, "A published package file differs from its archive.");
                }
            }
        }
        var manifest = ReadManifest(packageDirectory, packageId, version, out var manifestError);
        return manifest is null
            ? Failed("package_manifest_invalid", ConnectorPluginPreflight.ManifestFileName, manifestError!)
            : new ConnectorArtifactStageResult(
                Artifact(packageId, version, sha256, new FileInfo(archivePath).Length, manifest, Array.Empty<ConnectorBundledDependency>()),
                Path.GetFullPath(packageDirectory),
                true,
                Array.Empty<ConnectorArtifactStageError>());
    }

    private static string GetPackageDirectory(string root, string packageId, string version, string sha256) =>
        Path.Combine(Path.GetFullPath(root), "packages", packageId.ToLowerInvariant(), version + "-" + sha256.ToLowerInvariant());

    /// <summary>
    /// Extracts within the entry-count, expanded-size and path limits; returns why it refused, or null.
    /// </summary>
    private string? Extract(string archivePath, string destination)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > _limits.MaxEntryCount) { return "The archive holds too many entries."; }
        if (archive.Entries.Sum(static entry => entry.Length) > _limits.MaxExpandedBytes) { return "The archive expands beyond the staging limit."; }
        // The agent's shared archive entry rules: no path leaving the folder, no reserved names, no links.
        foreach (var entry in archive.Entries)
        {
            try
            {
                ArchiveEntryRules.RejectLinkedEntry(entry);
                if (ArchiveEntryRules.NormalizePath(entry.FullName, entry.FullName.EndsWith('/')) == ArchiveFileName) { return "An archive entry path is not allowed."; }
            }
            catch (ArchiveEntryException) { return "An archive entry path is not allowed."; }
        }
        archive.ExtractToDirectory(destination);
        return null;
    }

    private ConnectorManifest? ReadManifest(string directory, string packageId, string version, out string? error)
    {
        error = null;
        var path = Path.Combine(directory, ConnectorPluginPreflight.ManifestFileName);
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > _limits.MaxManifestBytes)
            {
                error = "The package manifest is missing or too large.";
                return null;
            }
            var manifest = JsonSerializer.Deserialize<ConnectorManifest>(File.ReadAllText(path), ConnectorManifestSchema.CreateSerializerOptions());
            if (manifest is null ||
                !string.Equals(manifest.PackageId, packageId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(manifest.PackageVersion, version, StringComparison.Ordinal))
            {
                error = "The package manifest does not name the requested package version.";
                return null;
            }
            return manifest;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            error = "The package manifest could not be read (" + exception.GetType().Name + ").";
            return null;
        }
    }

    private static ConnectorStagedArtifact Artifact(
        string packageId, string version, string sha256, long sizeBytes, ConnectorManifest manifest,
        IReadOnlyList<ConnectorBundledDependency> bundledDependencies) => new()
    {
        PackageId = packageId,
        Version = version,
        Sha256 = sha256.ToLowerInvariant(),
        SizeBytes = sizeBytes,
        Manifest = manifest,
        BundledDependencies = bundledDependencies,
        ChecksumVerified = true,
        ArchiveValidated = true,
    };

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    private static ConnectorArtifactStageResult Failed(string code, string? path, string message) =>
        new(null, null, false, [new ConnectorArtifactStageError(code, path, message)]);
}
