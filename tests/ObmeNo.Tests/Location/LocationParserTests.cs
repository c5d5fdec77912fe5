using System.Net;
using System.Text;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Transport;
using SolleVia.Location.Runtime;
using SolleVia.Transport;
using SolleVia.Vesta.Core;
using Xunit;

namespace ObmeNo.Tests.Location;

public class LocationParserTests
{
    private static readonly DateTimeOffset At = new(2024, 3, 15, 14, 22, 5, TimeSpan.Zero);

    private static string AliTabular()
    {
        var lines = Enumerable.Repeat(string.Empty, 21).ToArray();
        lines[0] = "POS001    719-555-0142 719-555-0199 14:22:05.3  03/15/2024";
        lines[11] = "X-104.609100 Y +38.254400          125";
        lines[13] = "ESN  123";
        lines[19] = "FMAS: GLTY: A-GPS";
        return string.Join("\n", lines);
    }

    private const string Held =
        "<locationResponse xmlns=\"urn:ietf:params:xml:ns:geopriv:held\"><presence xmlns=\"urn:ietf:params:xml:ns:pidf\">" +
        "<tuple><status><geopriv><location-info><Point xmlns=\"http://www.opengis.net/gml\"><pos>38.2544 -104.6091</pos></Point>" +
        "<civicAddress xmlns=\"urn:ietf:params:xml:ns:pidf:geopriv10:civicAddr\"><A1>CO</A1><A3>PUEBLO</A3></civicAddress>" +
        "</location-info></geopriv></status><contact>tel:+17195550142</contact></tuple></presence></locationResponse>";

    public static TheoryData<ILocationParser, string, string?> Formats => new()
    {
        { new AliTabularParser(), AliTabular(), "7195550142" },
        {
            ConfigurableFixedWidthParser.FromJson("""[{"fieldType":"ANI","startPosition":3,"endPosition":16},{"fieldType":"Coordinates","startPosition":18,"endPosition":37}]"""),
            "\x02" + "01(719)555-0142 +38.25440 -104.60910 WPH2 PUEBLO CO VZW 1200 N MAIN ST" + "\x03",
            "7195550142"
        },
        {
            new McBetaParser(),
            "\x02" + @"C01\(719) 555-0142 WPH2 03/15 14:22\VERIZON WIRELESS 800-555-1212\1200 N MAIN ST P#719-555-0199\- North Sector\\ESN 123\CO 1234*PUEBLO\TEL=VZW\+38.25440 -104.60910 25\PSAP=PUEBLO1\**WIRELESS**" + "\x03",
            "7195550142"
        },
        {
            new McBetaParser(),
            "\x02" + @"C01\(719) 555-0142 WPH2 03/15 14:22\VERIZON WIRELESS 800-555-1212\1200 N MAIN ST P#719-555-0199\- North Sector\\ESN 123\CO WGS84 PUEBLO\TEL=VZW\-104.60910 +38.25440 25\PSAP=PUEBLO1\**WIRELESS**" + "\x03",
            "7195550142"
        },
        {
            new NenaCpnDisplayParser(),
            "001 CPN=(719) 555-0142 (719) 555-0199 14:22 03/15/24\nWPH2 PUEBLO            CO\nX=-104.60910 Y=+38.25440\nTELCO ID=VZW",
            "7195550142"
        },
        {
            new NenaCpnDisplayParser(),
            "001 CPN=(719) 555-0142 (719) 555-0199 14:22 03/15/24\nWPH2 PUEBLO            CO\nX=-104.60910 Y=+38.25\n440\nTELCO ID=VZW",
            "7195550142"
        },
        { new HeldResponseParser(), Held, "7195550142" },
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public void ParsesCallerAndPosition(ILocationParser parser, string input, string? ani)
    {
        var result = parser.Parse(input, At);

        Assert.True(result.Success, result.Error);
        Assert.Equal(ani, result.Record!.Ani);
        Assert.Equal(38.2544, result.Record.Coordinates!.Value.Latitude, 4);
        Assert.Equal(-104.6091, result.Record.Coordinates.Value.Longitude, 4);
    }

    [Fact]
    public void AliTabularDoesNotTakeAltitudeAsAccuracy()
    {
        var record = new AliTabularParser().Parse(AliTabular(), At).Record!;

        Assert.Equal("123", record.Esn);
        Assert.Null(record.Coordinates!.Value.AccuracyMeters);
    }

    [Fact]
    public void ShortMcBetaRecordFails()
    {
        var result = new McBetaParser().Parse("\x02C01 (719) 555-0142\x03", At);

        Assert.False(result.Success);
    }

    [Fact]
    public void ParsesAxonPrrRecord()
    {
        var json = """{"fullRecord":{"record":{"recordID":"CNC1_abc123","report":{"cncID":"CNC1"},"reportUpdates":{"userLocations":[{"locationTimestamp":1710512525000,"civicLocation":{"latitude":38.2544,"longitude":-104.6091,"formattedAddress":"1200 N Main St"}}]}},"fullUser":{"user":{"phoneNumber":"7195550142"}}}}""";

        Assert.True(AxonPrrParser.TryParse(Encoding.UTF8.GetBytes(json), At, out var record, out var error));
        Assert.Equal(AxonPrrParseError.None, error);
        Assert.Equal("CNC1", record!.CncId);
        var location = Assert.Single(record.Locations);
        Assert.Equal(38.2544, location.Coordinates!.Value.Latitude, 4);
    }

    [Theory]
    [InlineData("{\"fullRecord\":", AxonPrrParseError.MalformedJson)]
    [InlineData("""{"fullRecord":{"record":{"report":{"cncID":"CNC1"}}}}""", AxonPrrParseError.MissingRecordId)]
    public void RejectsBadAxonPrrRecord(string json, AxonPrrParseError expected)
    {
        Assert.False(AxonPrrParser.TryParse(Encoding.UTF8.GetBytes(json), At, out var record, out var error));
        Assert.Equal(expected, error);
        Assert.Null(record);
    }

    [Fact]
    public void DecodesVestaAliFrame()
    {
        var message = DecodeVestaAli("719-555-0142 CBN 719-555-0199 VZW       ESN 123 Y=+38.25440 X=-104.60910");
        Assert.Equal(VestaDirection.Outbound, message.Stream.Direction);
        Assert.Equal("719-555-0142", message.Ali!.Pani);
        Assert.Equal(38.2544, message.Ali.Latitude!.Value, 4);
    }

    [Fact]
    public void VestaAliWithEsnOnTheCallbackRowReportsTheCarrierCode()
    {
        // The first 40-character row holds the callback number, the carrier code and the ESN.
        var message = DecodeVestaAli("719-555-0142 CBN 7195550199 VZW ESN 123 Y=+38.25440 X=-104.60910");
        Assert.Equal(("123", "VZW"), (message.Ali!.Esn, message.Ali.Carrier));
    }

    [Fact]
    public void VestaInformationCallEventKeepsItsPosition()
    {
        // Call event 10269 with action 2, holding position 1001.
        var message = DecodeVesta([0x28, 0x1D, 0x00, 0x02, 0x02, 0x00, .. Encoding.ASCII.GetBytes("1001"), 0x00]);
        Assert.Equal((VestaEventKind.Information, "1001"), (message.Kind, message.Position));
    }

    /// <summary>The one message a Vesta decoder for server 127.0.0.2 makes of an outbound ALI frame holding <paramref name="ali"/>.</summary>
    private static VestaMessage DecodeVestaAli(string ali) => DecodeVesta([0x0E, 0x0C, 0x00, 0x02, 0x00, .. Encoding.ASCII.GetBytes(ali)]);

    /// <summary>The one message a Vesta decoder for server 127.0.0.2 makes of an outbound frame holding <paramref name="body"/>.</summary>
    private static VestaMessage DecodeVesta(byte[] body)
    {
        var server = IPAddress.Parse("127.0.0.2");
        using var decoder = new CallFeedParserRegistry().Create("vesta-9000", new VestaDecoderOptions
        {
            SourceId = "test",
            SourceTimeZone = TimeZoneInfo.Utc,
            ServerAddresses = [server],
        });
        byte[] frame = [0x02, (byte)(body.Length >> 8), (byte)body.Length, .. body];

        var result = decoder.Decode(new LocationDataReceivedEventArgs
        {
            RawData = frame,
            ReceivedAt = At,
            CaptureStream = new CaptureStreamContext(Guid.NewGuid(), new IPEndPoint(server, 9000), new IPEndPoint(IPAddress.Loopback, 40000), 0, false),
        });

        return Assert.Single(result.Messages);
    }

}
