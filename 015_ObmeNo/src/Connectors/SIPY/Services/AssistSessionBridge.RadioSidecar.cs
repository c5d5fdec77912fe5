/*
 * Writes a JSON sidecar describing a finished radio recording next to its WAV file, then tries to
 * upload the audio at once. The sidecar is written before the upload so the attempt can be resumed
 * after a failure or restart. Both files are deleted only after a successful upload. Otherwise
 * they stay on disk for the cleanup service.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Configuration;
using ObmeNo.Connectors;
using ObmeNo.Connectors.SIPY.Models;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ObmeNo.Connectors.SIPY.Services
{
    public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle, IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
    {
        #region Engine-injected 200 progress detection

        private enum ParkContinuationOutcome
        {
            Applied,
            NotAPickup,
            StillPending
        }

        #endregion
        #region Sidecar JSON generation for uploads

        /// <summary>
        /// Writes the radio sidecar JSON next to the recorded WAV and uploads the radio audio.
        /// On success both local files are deleted; otherwise the cleanup service retries later.
        /// </summary>
        async Task IAssistSessionBridge.OnSidecarAppendingAsync(SipyCallSession session)
        {
            // Without a connector there is no token to upload with, and without a WAV path there
            // is nothing to describe, so the method returns before touching the disk.
            if (_connector == null || string.IsNullOrEmpty(session.LocalWavFilePath)) return;

            string wavPath = session.LocalWavFilePath!;
            // The sidecar shares the WAV's base name, so "call.wav" pairs with "call.json".
            string jsonPath = Path.ChangeExtension(wavPath, ".json");
            // May be null, in which case the sidecar's Position is null.
            var effectivePos = ResolveEffectiveTargetPosition(session);
            // Received time falls back to session creation, hangup time falls back to the current
            // UTC time, and pickup time stays null if the call was never confirmed.
            var uploadMetadata = new RadioUploadMetadata
            {
                CfsAudioInfo = new CFSAudioInfo
                {
                    CallId = session.SolleViaCallId,
                    Position = effectivePos?.Name,
                    CallReceivedAt = session.EarlyStateTime ?? session.CreatedAt,
                    CallPickupTime = session.ConfirmedStateTime,
                    CallHangupTime = session.CompletedStateTime ?? DateTime.UtcNow,
                    PositionType = "RADIO"
                },
                Filename = S3FileNameSanitizer.SanitizeForS3(Path.GetFileName(wavPath)),
                RetryCount = 0
            };

            // The JSON file is most critical as it provides a means of persisting the upload if the agent is restarted before it is completed.
            try
            {
                await File.WriteAllTextAsync(jsonPath, JsonConvert.SerializeObject(uploadMetadata));
            }
            catch (Exception jex)
            {
                LoggerExtensions.CallError(_logger, session.CallId, jex, "Failed to write upload sidecar {JsonPath}; upload will proceed without retry support", jsonPath);
            }
            try
            {
                // The same metadata object that was serialized is passed here, so the sanitized
                // filename in the sidecar matches the uploaded one.
                bool uploadSucceeded = await RadioUploadCleanupService.TryUploadRadioFileAsync(_appConnectService, _connector.Token, wavPath, uploadMetadata, _logger);
                if (uploadSucceeded)
                {
                    LoggerExtensions.CallInformation(_logger, session.CallId, "Radio audio uploaded successfully: {Filename}", uploadMetadata.Filename);
                    RadioUploadCleanupService.TryDeleteFiles(_logger, wavPath, jsonPath);
                }
                else
                {
                    // Both files are left in place for the later retry.
                    LoggerExtensions.CallWarning(_logger, session.CallId, "Radio audio initial upload failed for {Filename}; cleanup service will retry", uploadMetadata.Filename);
                }
            }
            catch (Exception uploadEx)
            {
                // Upload exceptions are logged and swallowed, so the caller never sees them and
                // the files remain on disk.
                LoggerExtensions.CallError(_logger, session.CallId, uploadEx, "Failed to upload radio audio for {WavPath}", wavPath);
            }
        }
        #endregion

    }
}
