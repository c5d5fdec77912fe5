/*
 * Lays out capture output on disk. The service makes sure a base directory and its "pcaps"
 * subdirectory exist when it is constructed, then hands each capture handle the base path. A
 * handle creates its own directory, named by its id, plus a "voip" subdirectory only on its first
 * AddVoipFile call, and creates each requested file there.
 */
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.Models;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Sipy.Core.Services;

public class CaptureFileSystemService : ICaptureService
{
    public CaptureFileSystemService(ILogger<CaptureFileSystemService> logger,
                                    IOptions<CaptureFileSystemOptions> options)
    {
        _logger = logger;

        // CreateDirectory also creates missing parent directories and returns an existing
        // directory without error.
        _baseDirectory = Directory.CreateDirectory(options.Value.BaseDirectory);
        _pcapDirectory = _baseDirectory.CreateSubdirectory("pcaps");
    }

    public ICaptureHandle StartCapture(string? captureId = null) => new CaptureHandle(_baseDirectory.FullName, _logger, captureId);

    private readonly ILogger<CaptureFileSystemService> _logger;
    private readonly DirectoryInfo _baseDirectory;
    private readonly DirectoryInfo _pcapDirectory;

    #region Nested Types

    private sealed class CaptureHandle : ICaptureHandle
    {
        public CaptureHandle(string baseDirectory, ILogger logger, string? captureId)
        {
            _baseDirectory = baseDirectory;
            _logger        = logger;

            // A null, empty or whitespace id becomes a new GUID written as 32 hex digits with no
            // hyphens, so each such handle gets its own directory.
            Id = String.IsNullOrWhiteSpace(captureId) ? Guid.NewGuid().ToString("N") : captureId!;
        }

        public Stream AddVoipFile(string name)
        {
            EnsureCaptureDirectoryStructure();

            var file = new FileInfo(Path.Combine(_voipDirectory!.FullName, name));

            _logger.LogDebug("Creating VOIP file: {path}", file.FullName);

            // Create makes the file or truncates an existing one with the same name; the caller
            // owns the returned stream and must dispose it.
            return file.Create();
        }

        private void EnsureCaptureDirectoryStructure()
        {
            if (_captureDirectory is null)
            {
                _captureDirectory = Directory.CreateDirectory(Path.Combine(_baseDirectory, Id));
                _logger.LogDebug("Creating capture: {path}", _captureDirectory.FullName);

                _voipDirectory = _captureDirectory.CreateSubdirectory("voip");
            }
        }

        private string Id { get; }

        private readonly ILogger _logger;
        private readonly string  _baseDirectory;

        private DirectoryInfo? _captureDirectory;
        private DirectoryInfo? _voipDirectory;
    }

    #endregion
}
