using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using PacketDotNet;
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Transport;
using Xunit;

namespace ObmeNo.Tests.Location;

public class LocationTransportTests
{
    private static async Task<string[]> Collect(ILocationTransport transport, int count, Func<Task> send)
    {
        var records = new ConcurrentQueue<string>();
        // The test goes on off the transport's dispatch: stopping it from inside that dispatch waits on itself.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        transport.DataReceived += (_, e) =>
        {
            records.Enqueue(Encoding.ASCII.GetString(e.RawData.Span));
            if (records.Count >= count) done.TrySetResult();
        };
        await transport.StartAsync();
        try
        {
            await send();
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return records.ToArray();
        }
        finally
        {
            await transport.StopAsync();
            await transport.DisposeAsync();
        }
    }

    [Theory]
    [InlineData(FramingStrategy.StxEtx, "noise\x02REC1\x03\r\n[2]REC2[3]", "\x02REC1\x03|[2]REC2[3]")]
    [InlineData(FramingStrategy.LineBased, "REC1\r\n\nREC2\rREC3\n", "REC1|REC2|REC3")]
    [InlineData(FramingStrategy.IdleTimeout, "REC1\nREC2\n", "REC1\nREC2\n")]
    [InlineData(FramingStrategy.EsnTerminated, "\nLINE A\nESN 123\nLINE B\nESN 456\n", "LINE A\nESN 123\n|LINE B\nESN 456\n")]
    public async Task TcpServerFramesRecords(FramingStrategy framing, string sent, string expected)
    {
        var server = new TcpServerTransport(
            new TcpServerOptions { FramingStrategy = framing, ListenAddress = "127.0.0.1", ListenPort = 0, ClientIdleTimeoutMs = 200 },
            NullLogger<TcpServerTransport>.Instance);
        using var client = new TcpClient();

        var records = await Collect(server, expected.Split('|').Length, async () =>
        {
            await client.ConnectAsync(IPAddress.Loopback, server.BoundPort);
            // Sent in two pieces so records and markers are split across reads.
            var bytes = Encoding.ASCII.GetBytes(sent);
            var stream = client.GetStream();
            await stream.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
            await stream.FlushAsync();
            await Task.Delay(50);
            await stream.WriteAsync(bytes.AsMemory(bytes.Length / 2));
        });

        Assert.Equal(expected.Split('|'), records);
    }

    [Fact]
    public async Task IdleTimeoutRecordWhoseConsumerThrowsIsReportedAsTransportError()
    {
        var server = new TcpServerTransport(
            new TcpServerOptions { FramingStrategy = FramingStrategy.IdleTimeout, ListenAddress = "127.0.0.1", ListenPort = 0, ClientIdleTimeoutMs = 200 },
            NullLogger<TcpServerTransport>.Instance);
        var reported = new TaskCompletionSource<TransportErrorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.DataReceived += (_, _) => throw new InvalidOperationException("consumer failed");
        server.TransportError += (_, e) => reported.TrySetResult(e);
        await server.StartAsync();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, server.BoundPort);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("REC1\n"));

            // The record is handed over by the idle timer; the consumer's exception must not end the process.
            var error = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.IsType<InvalidOperationException>(error.Exception);
        }
        finally
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task TcpClientReadsFromDevice()
    {
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        var transport = new TcpTransport(
            new TcpOptions { Host = "127.0.0.1", Port = ((IPEndPoint)device.LocalEndpoint).Port, FramingStrategy = FramingStrategy.StxEtx },
            NullLogger<TcpTransport>.Instance);

        var records = await Collect(transport, 2, async () =>
        {
            using var peer = await device.AcceptTcpClientAsync();
            await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("\x02" + "A1\x03\x02" + "B2\x03"));
            await Task.Delay(200);
        });
        device.Stop();

        Assert.Equal(["\x02" + "A1\x03", "\x02" + "B2\x03"], records);
    }

    [Fact]
    public async Task FileWatcherReadsDroppedFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var watcher = new FileWatcherTransport(
            new FileWatcherOptions { WatchDirectory = folder, FilePattern = "*.txt", FramingStrategy = FramingStrategy.StxEtx, FileStabilityDelayMs = 100 },
            NullLogger<FileWatcherTransport>.Instance);
        var file = Path.Combine(folder, "ali.txt");

        var records = await Collect(watcher, 2, () => File.WriteAllTextAsync(file, "\x02" + "A1\x03\r\n\x02" + "B2\x03"));

        Assert.Equal(["\x02" + "A1\x03", "\x02" + "B2\x03"], records);
        Assert.True(File.Exists(file));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task CaptureReplaysPcapFile()
    {
        var pcap = Path.GetTempFileName();
        using (var file = new BinaryWriter(File.Create(pcap)))
        {
            file.Write([0xD4, 0xC3, 0xB2, 0xA1, 2, 0, 4, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 1, 0, 0, 0]);
            var payload = Encoding.ASCII.GetBytes("\x02" + "REC1\x03\x02" + "REC2\x03");
            uint seconds = 1_710_512_525;
            foreach (var (flags, seq, data) in new[] { (0x02, 100u, Array.Empty<byte>()), (0x18, 101u, payload), (0x11, 101u + (uint)payload.Length, Array.Empty<byte>()) })
            {
                var tcp = new TcpPacket(40000, 10001) { SequenceNumber = seq, Flags = (ushort)flags, WindowSize = 1024, PayloadData = data };
                var ip = new IPv4Packet(IPAddress.Loopback, IPAddress.Loopback) { PayloadPacket = tcp, TimeToLive = 64 };
                var frame = new EthernetPacket(new([0, 0, 0, 0, 0, 1]), new([0, 0, 0, 0, 0, 2]), EthernetType.IPv4) { PayloadPacket = ip };
                frame.UpdateCalculatedValues();
                var bytes = frame.Bytes;
                file.Write(seconds++); file.Write(0u); file.Write(bytes.Length); file.Write(bytes.Length); file.Write(bytes);
            }
        }
        var capture = new PacketCaptureTransport(
            new PacketCaptureOptions { PcapFile = pcap, FilterIp = "127.0.0.1", FilterPort = 10001, FramingStrategy = FramingStrategy.StxEtx, ReplaySpeed = 100 },
            NullLogger<PacketCaptureTransport>.Instance);

        var records = await Collect(capture, 2, () => Task.CompletedTask);

        Assert.Equal(["\x02" + "REC1\x03", "\x02" + "REC2\x03"], records);
        File.Delete(pcap);
    }

    [Fact]
    public async Task SerialPortReadsVirtualPort()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string port = Path.Combine(folder, "vport0"), device = Path.Combine(folder, "vport1");
        using var socat = System.Diagnostics.Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={device}");
        for (var i = 0; i < 50 && !(File.Exists(port) && File.Exists(device)); i++) await Task.Delay(50);
        var serial = new SerialPortTransport(
            new SerialPortOptions { PortName = port, FramingStrategy = FramingStrategy.LineBased },
            NullLogger<SerialPortTransport>.Instance);

        try
        {
            var records = await Collect(serial, 2, () => File.AppendAllTextAsync(device, "REC1\r\nREC2\r\n"));
            Assert.Equal(["REC1", "REC2"], records);
        }
        finally
        {
            socat.Kill();
            Directory.Delete(folder, true);
        }
    }
}
