using NAudio.Codecs;
using NAudio.Dmo;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ObmeNo.Core.Utils;

/// <summary>
///     Provides methods for mixing two WAV audio files with offset timing, using either mono mixing or multiplexing for
///     stereo output.
/// </summary>
/// <remarks>
///     The WavUtils class supports scenarios where two audio sources have different start times, such as conversation
///     recordings. Timing offsets are calculated in seconds and applied to the audio sources during mixing. Output can be
///     mixed to mono or kept as separate channels in a stereo file. Input files must have matching sample rates.
/// </remarks>
public partial class WavUtils
{
    /// <summary>
    /// Aligns two recordings on a common timeline and writes a 16-bit WAV; all failures surface
    /// wrapped in a plain Exception.
    /// </summary>
    public static void MixAudioFiles(string filePath1, string filePath2, string outputFilePath, DateTime timestamp1,
        DateTime timestamp2, MixingType mixingType)
    {
        try
        {
            //Validate input files exist
            if (!File.Exists(filePath1))
                throw new FileNotFoundException($"Input file not found: {filePath1}");
            if (!File.Exists(filePath2))
                throw new FileNotFoundException($"Input file not found: {filePath2}");

            // Create output directory if it doesn't exist
            var outputDirectory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);
            
            using (var reader1 = new AudioFileReader(filePath1))
            using (var reader2 = new AudioFileReader(filePath2))
            {
                // Calculate timing offsets
                var earliestTimestamp = timestamp1 < timestamp2 ? timestamp1 : timestamp2;
                // The earlier file gets zero delay and the later one is padded with silence.
                // Example: 10:00:00.000 and 10:00:01.500 give delays 0 and 1.5 s.
                var tfile1Delay = timestamp1 - earliestTimestamp;
                var tfile2Delay = timestamp2 - earliestTimestamp;

                Console.WriteLine($"Audio mixing timing analysis:");
                Console.WriteLine($"  File 1 timestamp: {timestamp1:HH:mm:ss.fff}");
                Console.WriteLine($"  File 2 timestamp: {timestamp2:HH:mm:ss.fff}");
                Console.WriteLine($"  Earliest start: {earliestTimestamp:HH:mm:ss.fff}");
                Console.WriteLine($"  File 1 offset: {tfile1Delay.TotalSeconds:F3} seconds");
                Console.WriteLine($"  File 2 offset: {tfile2Delay.TotalSeconds:F3} seconds");

                // Convert to sample providers and create offset providers
                ISampleProvider ? provider1;
                ISampleProvider provider2;
                ISampleProvider ? mixer;
                try
                {
                    // Convert both sources to mono
                    var mono1 = reader1.ToMono();
                    var mono2 = reader2.ToMono();
                    // Mixing and multiplexing need one sample rate; resampling is not attempted.
                    if (mono1.WaveFormat.SampleRate != mono2.WaveFormat.SampleRate)
                        throw new InvalidOperationException(
                            $"Sample rate mismatch: File1={mono1.WaveFormat.SampleRate}Hz, File2={mono2.WaveFormat.SampleRate}Hz");
                    //shift the provider by the associated delay
                    provider1 = new OffsetSampleProvider(mono1) { DelayBy = tfile1Delay };
                    provider2 = new OffsetSampleProvider(mono2) { DelayBy = tfile2Delay };

                    Console.WriteLine($"  Sample rate: {mono1.WaveFormat.SampleRate}Hz");
                    Console.WriteLine($"  File 1 duration: {GetDuration(reader1):F3} seconds");
                    Console.WriteLine($"  File 2 duration: {GetDuration(reader2):F3} seconds");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to create offset providers. The audio format might be unsupported.", ex);
                }

                // Create the mixer based on type
                try
                {
                    if (mixingType == MixingType.MixToMono)
                    {
                        // Mix both streams together into mono output

                        var mixingProvider = new MixingSampleProvider([provider1, provider2]);
                        // Attenuates the sum of both sources to reduce clipping when both speak at
                        // once.
                        mixer = new VolumeSampleProvider(mixingProvider) { Volume = .80f };
                    }
                    else
                    {
                        // Keep streams separate in left/right channels of output
                        // Convert both mono tracks into multiplexed stream
                        var multiplex = new MultiplexingSampleProvider([provider1, provider2], 2);
                        mixer = multiplex;
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to create mixer. The audio streams might be incompatible.", ex);
                }

                // Write the output file
                try
                {
                    // The output lasts until the longer delayed source ends.
                    WaveFileWriter.CreateWaveFile16(outputFilePath, mixer);

                    Console.WriteLine($"  Output file: {outputFilePath}");
                    Console.WriteLine($"  Mixing type: {mixingType}");
                    Console.WriteLine($"Audio mixing completed successfully");
                }
                catch (Exception ex)
                {
                    throw new IOException($"Failed to write output file: {outputFilePath}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"An error occurred while mixing audio files: {ex.Message}", ex);
        }
    }

    private static double GetDuration(AudioFileReader reader)
    {
        return reader.TotalTime.TotalSeconds;
    }

    /// <summary>
    ///     Combines multiple mono audio files into a single multichannel file, aligning each file's audio channel to the
    ///     correct temporal offset.
    /// </summary>
    /// <remarks>
    ///     The method aligns each input audio file to the correct position in the output channel based on its
    ///     timestamp. All input files must have the same sample rate, and the resulting output file will have a channel count
    ///     equal to the number of input files.
    /// </remarks>
    /// <param name="audioFiles">
    ///     A list of tuples, each containing the file path and recording start timestamp for a mono audio
    ///     file to combine. Must not be null or empty.
    /// </param>
    /// <param name="outputFilePath">The path where the combined multichannel audio file will be written.</param>
    /// <exception cref="ArgumentException">Thrown if the audioFiles parameter is null or contains no entries.</exception>
    /// <exception cref="Exception">Thrown if an error occurs while reading input files or writing the output file. The inner exception contains details.</exception>
    public static void CombineMonoFilesToMultiChannelWithTiming(List<(string filePath, DateTime timestamp)> audioFiles,
        string outputFilePath)
    {
        if (audioFiles == null || audioFiles.Count == 0)
            throw new ArgumentException("No audio files provided", nameof(audioFiles));

        try
        {
            // Find the earliest timestamp to use as reference
            var earliestTimestamp = audioFiles.Min(f => f.timestamp);

            Console.WriteLine($"Combining {audioFiles.Count} mono files with timing preservation:");
            Console.WriteLine($"  Earliest start: {earliestTimestamp:HH:mm:ss.fff}");

            var readers = new List<AudioFileReader>();
            var sampleProviders = new List<ISampleProvider>();

            try
            {
                for (var i = 0; i < audioFiles.Count; i++)
                {
                    var (filePath, timestamp) = audioFiles[i];
                    var timeOffset = timestamp - earliestTimestamp;

                    Console.WriteLine(
                        $"  File {i + 1}: {Path.GetFileName(filePath)}, offset: {timeOffset.TotalSeconds:F3}s");

                    var reader = new AudioFileReader(filePath);
                    readers.Add(reader);

                    // Convert to mono sample provider and apply timing offset
                    var monoProvider = new OffsetSampleProvider(reader.ToMono())
                    {
                        DelayBy = timeOffset
                    };

                    sampleProviders.Add(monoProvider);
                }

                // One output channel per input file, in list order.
                var multiplexer = new MultiplexingSampleProvider(sampleProviders, audioFiles.Count);
                WaveFileWriter.CreateWaveFile16(outputFilePath, multiplexer);
                Console.WriteLine($"  Output: {outputFilePath}");
                Console.WriteLine($"Multichannel combination completed successfully");
            }
            finally
            {
                // Readers must stay open until the write finishes, so they are disposed only here.
                foreach (var reader in readers)
                {
                    reader?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to combine mono files to multichannel with timing: {ex.Message}", ex);
        }
    }
    
    /// <summary>
    /// Selects whether two sources are mixed into one mono channel or kept as separate channels.
    /// </summary>
    public enum MixingType
    {
        MixToMono,
        SeparateChannels
    }

    /// <summary>
    /// Reads the duration of a WAV file. Returns null when the file cannot be read.
    /// </summary>
    public static TimeSpan? TryGetDuration(string filePath)
    {
        try
        {
            // ReadWrite sharing lets the duration be read while another process is still writing
            // the file.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new WaveFileReader(stream);
            return reader.TotalTime;
        }
        catch
        {
            return null;
        }
    }

    // Outcome of a stereo-to-mono downmix.
    public enum DownmixResult
    {
        Downmixed,
        NotStereo,
        UnsupportedEncoding
    }

    /// <summary>
    /// Downmixes a stereo WAV to a 16-bit mono file, scaling down only as far as needed to avoid
    /// clipping; the caller learns the source format even when nothing is written.
    /// </summary>
    public static DownmixResult DownmixStereoToMono(string inputPath, string outputPath,
        out WaveFormat sourceFormat)
    {
        using var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(stream);
        sourceFormat = reader.WaveFormat;

        if (sourceFormat.Channels != 2)
        {
            return DownmixResult.NotStereo;
        }

        if (!TryCreateStereoSampleSource(reader, out var createSource))
        {
            return DownmixResult.UnsupportedEncoding;
        }

        // The first pass measures the peak of the summed channels; the second pass writes the output
        // with a gain that keeps the mono sum from clipping.
        reader.Position = 0;
        var measurementPass = new StereoToMonoSampleProvider(createSource()) { LeftVolume = 1f, RightVolume = 1f };
        var maxPeak = MeasurePeak(measurementPass);

        // The reader is rewound again because the measurement pass consumed it.
        reader.Position = 0;
        // Example: a summed peak of 1.6 gives a gain of 0.625; peaks at or below 1 are left
        // unscaled.
        var scale = maxPeak > 1f ? 1f / maxPeak : 1f;
        var writerSource = new StereoToMonoSampleProvider(createSource()) { LeftVolume = scale, RightVolume = scale };
        try
        {
            WaveFileWriter.CreateWaveFile16(outputPath, writerSource);
        }
        catch
        {
            // A failed write leaves no partial output file behind.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            throw;
        }
        return DownmixResult.Downmixed;
    }

    /// <summary>
    /// A factory of sample sources over the reader for the encodings the downmix handles: PCM,
    /// IEEE float, and mu-law or A-law through <see cref="G711ToPcm16WaveProvider"/>.
    /// </summary>
    private static bool TryCreateStereoSampleSource(WaveFileReader reader, out Func<ISampleProvider> createSource)
    {
        switch (reader.WaveFormat.Encoding)
        {
            case WaveFormatEncoding.Pcm:
            case WaveFormatEncoding.IeeeFloat:
            case WaveFormatEncoding.Extensible:
                createSource = () => reader.ToSampleProvider();
                return true;
            case WaveFormatEncoding.MuLaw:
            case WaveFormatEncoding.ALaw:
                createSource = () => new G711ToPcm16WaveProvider(reader).ToSampleProvider();
                return true;
            default:
                createSource = null!;
                return false;
        }
    }

    /// <summary>
    /// Decodes 8-bit mu-law or A-law into 16-bit little-endian PCM; any encoding other than mu-law
    /// is decoded as A-law.
    /// </summary>
    private sealed class G711ToPcm16WaveProvider : IWaveProvider
    {
        private readonly IWaveProvider _source;
        private readonly Func<byte, short> _decode;
        private byte[] _encoded = Array.Empty<byte>();

        public G711ToPcm16WaveProvider(IWaveProvider source)
        {
            _source = source;
            _decode = source.WaveFormat.Encoding == WaveFormatEncoding.MuLaw
                ? MuLawDecoder.MuLawToLinearSample
                : ALawDecoder.ALawToLinearSample;
            WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, 16, source.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Each encoded byte becomes two output bytes, so half the requested count is read from
            // the source.
            var encodedCount = count / 2;
            if (_encoded.Length < encodedCount)
            {
                _encoded = new byte[encodedCount];
            }
            var encodedRead = _source.Read(_encoded, 0, encodedCount);
            for (var i = 0; i < encodedRead; i++)
            {
                var linear = _decode(_encoded[i]);
                buffer[offset + i * 2] = (byte)linear;
                buffer[offset + i * 2 + 1] = (byte)(linear >> 8);
            }
            return encodedRead * 2;
        }
    }

    // Passes a source's bytes through unchanged while reporting a different wave format.
    private sealed class FormatOverrideWaveProvider : IWaveProvider
    {
        private readonly IWaveProvider _source;

        public FormatOverrideWaveProvider(IWaveProvider source, WaveFormat format)
        {
            _source = source;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _source.Read(buffer, offset, count);
        }
    }

    // Maps a WAVE_FORMAT_EXTENSIBLE header with a PCM or IEEE float sub-format to the equivalent plain
    // format; returns null for anything else.
    private static WaveFormat? ToStandardFormat(WaveFormat format)
    {
        // The extensible extra data must hold at least 22 bytes; the sub-format GUID sits at
        // offset 6.
        if (format is not WaveFormatExtraData extraData || format.ExtraSize < 22 || extraData.ExtraData is not { Length: >= 22 })
        {
            return null;
        }

        var subFormat = new Guid(extraData.ExtraData.AsSpan(6, 16));
        WaveFormatEncoding encoding;
        if (subFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM)
        {
            encoding = WaveFormatEncoding.Pcm;
        }
        else if (subFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)
        {
            encoding = WaveFormatEncoding.IeeeFloat;
        }
        else
        {
            return null;
        }

        return WaveFormat.CreateCustomFormat(encoding, format.SampleRate, format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample);
    }

    private static bool IsConvertibleLinearFormat(WaveFormat format)
    {
        return format.Encoding switch
        {
            WaveFormatEncoding.Pcm => format.BitsPerSample is 8 or 16 or 24 or 32,
            WaveFormatEncoding.IeeeFloat => format.BitsPerSample is 32 or 64,
            _ => false
        };
    }

    // Returns the largest absolute sample value in the source.
    private static float MeasurePeak(ISampleProvider source)
    {
        // A buffer of one second of samples across all channels.
        var block = new float[source.WaveFormat.SampleRate * source.WaveFormat.Channels];
        float peak = 0;
        int read;
        while ((read = source.Read(block, 0, block.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                peak = Math.Max(peak, Math.Abs(block[i]));
            }
        }
        return peak;
    }

    /// <summary>
    /// Appends WAV files into one; every input must match the first file's format exactly. With no
    /// inputs no output file is created.
    /// </summary>
    public static void ConcatenateWavFiles(string outputFile, IEnumerable<string> inputFiles)
    {
        var buffer = new byte[1024];
        WaveFileWriter? writer = null;
        try
        {
            foreach (var inputFile in inputFiles)
            {
                // The first input fixes the output format.
                using var reader = new WaveFileReader(inputFile);
                if (writer is { })
                {
                    if (!Equals(reader.WaveFormat, writer.WaveFormat))
                    {
                        throw new InvalidOperationException("Can't concatenate WAV files of different formats");
                    }
                }
                else
                {
                    writer = new WaveFileWriter(outputFile, reader.WaveFormat);
                }
                int indexRead;
                var count = buffer.Length - buffer.Length % reader.WaveFormat.BlockAlign;
                while ((indexRead = reader.Read(buffer, 0, count)) > 0)
                {
                    writer.Write(buffer, 0, indexRead);
                }
            }
        }
        finally
        {
            writer?.Dispose();
        }
    }
}
