// Stand-in for the SIPSorcery library (SIP messages, SDP, RTP and SIP channels), which is not
// served as a package. It holds only the types and members the project calls, written from
// those callers: SIP request/response parsing and printing, SDP and RTP parsing, UDP/TCP/TLS
// SIP channels with a transport that receives requests and sends responses, and an RTP channel.
using System.Globalization;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum
{
    NONE = 0,
    UNKNOWN,
    INVITE,
    ACK,
    BYE,
    CANCEL,
    OPTIONS,
    REGISTER,
    PRACK,
    UPDATE,
    REFER,
    NOTIFY,
    INFO,
    SUBSCRIBE,
    MESSAGE,
}

public enum SIPMessageTypesEnum
{
    Unknown = 0,
    Request = 1,
    Response = 2,
}

public enum SIPResponseStatusCodesEnum
{
    None = 0,
    Trying = 100,
    Ringing = 180,
    SessionProgress = 183,
    Ok = 200,
    OK = 200,
    MultipleChoices = 300,
    BadRequest = 400,
    Forbidden = 403,
    NotFound = 404,
    MethodNotAllowed = 405,
    RequestTimeout = 408,
    TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    NotAcceptableHere = 488,
    InternalServerError = 500,
    ServiceUnavailable = 503,
}

public enum SIPProtocolsEnum
{
    udp = 1,
    tcp = 2,
    tls = 3,
}

public enum SIPSchemesEnum
{
    sip = 1,
    sips = 2,
    tel = 3,
}

internal static class SIPText
{
    public static SIPMethodsEnum ParseMethod(string method) =>
        Enum.TryParse<SIPMethodsEnum>(method.Trim(), ignoreCase: false, out var m) && m != SIPMethodsEnum.NONE
            ? m
            : SIPMethodsEnum.UNKNOWN;

    // Reads one ";name=value" parameter from a parameter string.
    public static string? GetParameter(string? parameters, string name)
    {
        if (string.IsNullOrEmpty(parameters)) return null;
        foreach (var part in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var key = (eq < 0 ? part : part[..eq]).Trim();
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
                return eq < 0 ? string.Empty : part[(eq + 1)..].Trim();
        }
        return null;
    }

    public static string SetParameter(string? parameters, string name, string? value)
    {
        var parts = (parameters ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !(p.Split('=')[0].Trim()).Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (value != null) parts.Add(name + "=" + value);
        return parts.Count == 0 ? string.Empty : ";" + string.Join(";", parts);
    }

    public static string ReasonPhrase(int code) => code switch
    {
        100 => "Trying",
        180 => "Ringing",
        183 => "Session Progress",
        200 => "Ok",
        300 => "Multiple Choices",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        408 => "Request Timeout",
        480 => "Temporarily Unavailable",
        481 => "Call Leg/Transaction Does Not Exist",
        486 => "Busy Here",
        488 => "Not Acceptable Here",
        500 => "Server Internal Error",
        503 => "Service Unavailable",
        _ => string.Empty,
    };
}

/// <summary>A sip: URI: sip:user@host[:port][;params][?headers].</summary>
public class SIPURI
{
    public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string User { get; set; } = string.Empty;
    /// <summary>Host with its port when one was given.</summary>
    public string Host { get; set; } = string.Empty;
    /// <summary>Parameters and headers as written after the host, including the leading ';' or '?'.</summary>
    public string ParamsAndHeaders { get; set; } = string.Empty;
    public SIPProtocolsEnum Protocol { get; set; } = SIPProtocolsEnum.udp;

    public SIPURI(string user, string host, string? paramsAndHeaders)
    {
        User = user ?? string.Empty;
        Host = host ?? string.Empty;
        ParamsAndHeaders = NormaliseParams(paramsAndHeaders);
    }

    public SIPURI(string user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme, SIPProtocolsEnum protocol)
        : this(user, host, paramsAndHeaders)
    {
        Scheme = scheme;
        Protocol = protocol;
        if (protocol != SIPProtocolsEnum.udp && SIPText.GetParameter(ParamsAndHeaders, "transport") == null)
            ParamsAndHeaders = SIPText.SetParameter(ParamsAndHeaders, "transport", protocol.ToString());
    }

    private static string NormaliseParams(string? p) =>
        string.IsNullOrEmpty(p) ? string.Empty : (p[0] == ';' || p[0] == '?' ? p : ";" + p);

    /// <summary>Host without the port (IPv6 brackets removed).</summary>
    public string HostAddress
    {
        get
        {
            var host = Host;
            if (host.StartsWith('['))
            {
                var end = host.IndexOf(']');
                return end > 0 ? host[1..end] : host;
            }
            var colon = host.LastIndexOf(':');
            return colon > 0 && host.IndexOf(':') == colon ? host[..colon] : host;
        }
    }

    /// <summary>scheme:user@host with no parameters.</summary>
    public string CanonicalAddress =>
        Scheme + ":" + (string.IsNullOrEmpty(User) ? string.Empty : UserWithoutParameters + "@") + Host;

    public string UserWithoutParameters
    {
        get
        {
            var semi = User.IndexOf(';');
            return semi < 0 ? User : User[..semi];
        }
    }

    public static SIPURI ParseSIPURI(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) throw new FormatException("Empty SIP URI.");
        var text = uri.Trim();
        if (text.StartsWith('<') && text.EndsWith('>')) text = text[1..^1].Trim();
        var colon = text.IndexOf(':');
        if (colon <= 0) throw new FormatException("SIP URI has no scheme: " + uri);
        if (!Enum.TryParse<SIPSchemesEnum>(text[..colon], true, out var scheme))
            throw new FormatException("Unsupported SIP URI scheme: " + uri);
        var rest = text[(colon + 1)..];
        var user = string.Empty;
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            user = rest[..at];
            rest = rest[(at + 1)..];
        }
        var split = rest.IndexOfAny([';', '?']);
        var host = split < 0 ? rest : rest[..split];
        var parameters = split < 0 ? string.Empty : rest[split..];
        if (scheme != SIPSchemesEnum.tel && host.Length == 0) throw new FormatException("SIP URI has no host: " + uri);
        var result = new SIPURI(user, host, parameters) { Scheme = scheme };
        var transport = SIPText.GetParameter(parameters.Split('?')[0], "transport");
        if (transport != null && Enum.TryParse<SIPProtocolsEnum>(transport, true, out var protocol))
            result.Protocol = protocol;
        return result;
    }

    public static bool TryParse(string uri, out SIPURI? result)
    {
        try
        {
            result = ParseSIPURI(uri);
            return true;
        }
        catch (FormatException)
        {
            result = null;
            return false;
        }
    }

    public override string ToString() =>
        Scheme + ":" + (string.IsNullOrEmpty(User) ? string.Empty : User + "@") + Host + ParamsAndHeaders;
}

/// <summary>A name-addr: "Display" &lt;uri&gt;;params.</summary>
public class SIPUserField
{
    public string? Name { get; set; }
    public SIPURI URI { get; set; }
    public string Parameters { get; set; }

    public SIPUserField(string? name, SIPURI uri, string? paramsAndHeaders)
    {
        Name = name;
        URI = uri;
        Parameters = string.IsNullOrEmpty(paramsAndHeaders) ? string.Empty
            : paramsAndHeaders[0] == ';' ? paramsAndHeaders : ";" + paramsAndHeaders;
    }

    public static SIPUserField ParseSIPUserField(string value)
    {
        var text = value.Trim();
        string? name = null;
        string uriText;
        string parameters;
        var lt = text.IndexOf('<');
        if (lt >= 0)
        {
            var gt = text.IndexOf('>', lt);
            if (gt < 0) throw new FormatException("Unterminated '<' in SIP user field: " + value);
            name = text[..lt].Trim().Trim('"');
            if (name.Length == 0) name = null;
            uriText = text[(lt + 1)..gt];
            parameters = text[(gt + 1)..].Trim();
        }
        else
        {
            // Without angle brackets, parameters after the URI belong to the header.
            var semi = text.IndexOf(';');
            uriText = semi < 0 ? text : text[..semi];
            parameters = semi < 0 ? string.Empty : text[semi..];
        }
        return new SIPUserField(name, SIPURI.ParseSIPURI(uriText), parameters);
    }

    public override string ToString() =>
        (string.IsNullOrEmpty(Name) ? string.Empty : "\"" + Name + "\" ") + "<" + URI + ">" + Parameters;
}

public class SIPFromHeader
{
    private readonly SIPUserField _field;

    public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
    {
        _field = new SIPUserField(fromName, fromURI, null);
        FromTag = fromTag;
    }

    public string? FromName { get => _field.Name; set => _field.Name = value; }
    public SIPURI FromURI { get => _field.URI; set => _field.URI = value; }

    public string? FromTag
    {
        get => SIPText.GetParameter(_field.Parameters, "tag");
        set => _field.Parameters = SIPText.SetParameter(_field.Parameters, "tag", value);
    }

    public static SIPFromHeader ParseFromHeader(string value)
    {
        var field = SIPUserField.ParseSIPUserField(value);
        var header = new SIPFromHeader(field.Name, field.URI, null);
        header._field.Parameters = field.Parameters;
        return header;
    }

    public override string ToString() => _field.ToString();
}

public class SIPToHeader
{
    private readonly SIPUserField _field;

    public SIPToHeader(string? toName, SIPURI toURI, string? toTag)
    {
        _field = new SIPUserField(toName, toURI, null);
        ToTag = toTag;
    }

    public string? ToName { get => _field.Name; set => _field.Name = value; }
    public SIPURI ToURI { get => _field.URI; set => _field.URI = value; }

    public string? ToTag
    {
        get => SIPText.GetParameter(_field.Parameters, "tag");
        set => _field.Parameters = SIPText.SetParameter(_field.Parameters, "tag", value);
    }

    public static SIPToHeader ParseToHeader(string value)
    {
        var field = SIPUserField.ParseSIPUserField(value);
        var header = new SIPToHeader(field.Name, field.URI, null);
        header._field.Parameters = field.Parameters;
        return header;
    }

    public override string ToString() => _field.ToString();
}

public class SIPContactHeader
{
    private readonly SIPUserField _field;

    public SIPContactHeader(SIPUserField contact)
    {
        _field = contact;
        RawHeader = contact.ToString();
    }

    public SIPURI ContactURI => _field.URI;

    /// <summary>The header value as received or built.</summary>
    public string RawHeader { get; private set; }

    public static List<SIPContactHeader> ParseContactHeader(string value)
    {
        var result = new List<SIPContactHeader>();
        foreach (var item in SIPHeader.SplitList(value))
        {
            if (item.Trim() == "*") continue;
            result.Add(new SIPContactHeader(SIPUserField.ParseSIPUserField(item)) { RawHeader = item.Trim() });
        }
        return result;
    }

    public override string ToString() => _field.ToString();
}

public class SIPViaHeader
{
    public SIPProtocolsEnum Transport { get; set; } = SIPProtocolsEnum.udp;
    /// <summary>sent-by host[:port].</summary>
    public string SentBy { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;

    public string? Branch => SIPText.GetParameter(Parameters, "branch");
    public string? Received => SIPText.GetParameter(Parameters, "received");
    public string? RPort => SIPText.GetParameter(Parameters, "rport");

    public static SIPViaHeader ParseViaHeader(string value)
    {
        // SIP/2.0/UDP host:port;branch=...
        var text = value.Trim();
        var space = text.IndexOfAny([' ', '\t']);
        if (space < 0) throw new FormatException("Malformed Via header: " + value);
        var protocol = text[..space].Split('/');
        var rest = text[space..].Trim();
        var semi = rest.IndexOf(';');
        var via = new SIPViaHeader
        {
            SentBy = (semi < 0 ? rest : rest[..semi]).Trim(),
            Parameters = semi < 0 ? string.Empty : rest[semi..],
        };
        if (protocol.Length == 3 && Enum.TryParse<SIPProtocolsEnum>(protocol[2], true, out var transport))
            via.Transport = transport;
        return via;
    }

    public override string ToString() => "SIP/2.0/" + Transport.ToString().ToUpperInvariant() + " " + SentBy + Parameters;
}

public class SIPViaSet
{
    public List<SIPViaHeader> Via { get; } = new();

    public SIPViaHeader? TopViaHeader => Via.Count > 0 ? Via[0] : null;

    public int Length => Via.Count;
}

/// <summary>The headers of a SIP message. Headers the class does not model stay in UnknownHeaders as "Name: value".</summary>
public class SIPHeader
{
    public SIPViaSet Vias { get; set; } = new();
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public string? CallId { get; set; }
    public int CSeq { get; set; } = -1;
    public SIPMethodsEnum CSeqMethod { get; set; }
    public List<SIPContactHeader>? Contact { get; set; }
    public string? ContentType { get; set; }
    public int ContentLength { get; set; }
    public int MaxForwards { get; set; } = -1;
    public string? UserAgent { get; set; }
    public string? Require { get; set; }
    public string? Supported { get; set; }
    public string? Replaces { get; set; }
    public string? CallInfo { get; set; }
    public int RSeq { get; set; } = -1;
    public int RAckRSeq { get; set; } = -1;
    public int RAckCSeq { get; set; } = -1;
    public SIPMethodsEnum RAckCSeqMethod { get; set; }
    public List<SIPUserField> PassertedIdentity { get; set; } = new();
    public List<string> UnknownHeaders { get; set; } = new();

    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact",
        ["c"] = "Content-Type", ["l"] = "Content-Length", ["k"] = "Supported",
    };

    // Splits a comma-separated header list, leaving commas inside quotes or angle brackets alone.
    internal static IEnumerable<string> SplitList(string value)
    {
        var start = 0;
        var inQuotes = false;
        var depth = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '"') inQuotes = !inQuotes;
            else if (!inQuotes && c == '<') depth++;
            else if (!inQuotes && c == '>') depth--;
            else if (!inQuotes && depth == 0 && c == ',')
            {
                if (i > start) yield return value[start..i];
                start = i + 1;
            }
        }
        if (start < value.Length) yield return value[start..];
    }

    public static SIPHeader ParseSIPHeaders(IEnumerable<string> headerLines)
    {
        var header = new SIPHeader();
        foreach (var line in headerLines)
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (CompactNames.TryGetValue(name, out var longName)) name = longName;
            switch (name.ToLowerInvariant())
            {
                case "via":
                    foreach (var via in SplitList(value)) header.Vias.Via.Add(SIPViaHeader.ParseViaHeader(via));
                    break;
                case "from":
                    header.From = SIPFromHeader.ParseFromHeader(value);
                    break;
                case "to":
                    header.To = SIPToHeader.ParseToHeader(value);
                    break;
                case "call-id":
                    header.CallId = value;
                    break;
                case "cseq":
                {
                    var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var cseq))
                        header.CSeq = cseq;
                    if (parts.Length > 1) header.CSeqMethod = SIPText.ParseMethod(parts[1]);
                    break;
                }
                case "contact":
                    header.Contact ??= new List<SIPContactHeader>();
                    header.Contact.AddRange(SIPContactHeader.ParseContactHeader(value));
                    break;
                case "content-type":
                    header.ContentType = value;
                    break;
                case "content-length":
                    header.ContentLength = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : 0;
                    break;
                case "max-forwards":
                    header.MaxForwards = int.TryParse(value, out var max) ? max : -1;
                    break;
                case "user-agent":
                    header.UserAgent = value;
                    break;
                case "require":
                    header.Require = value;
                    break;
                case "supported":
                    header.Supported = value;
                    break;
                case "replaces":
                    header.Replaces = value;
                    break;
                case "call-info":
                    header.CallInfo = header.CallInfo == null ? value : header.CallInfo + ", " + value;
                    break;
                case "rseq":
                    header.RSeq = int.TryParse(value, out var rseq) ? rseq : -1;
                    break;
                case "rack":
                {
                    var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && int.TryParse(parts[0], out var rackRSeq)) header.RAckRSeq = rackRSeq;
                    if (parts.Length > 1 && int.TryParse(parts[1], out var rackCSeq)) header.RAckCSeq = rackCSeq;
                    if (parts.Length > 2) header.RAckCSeqMethod = SIPText.ParseMethod(parts[2]);
                    break;
                }
                case "p-asserted-identity":
                    foreach (var item in SplitList(value)) header.PassertedIdentity.Add(SIPUserField.ParseSIPUserField(item));
                    break;
                default:
                    header.UnknownHeaders.Add(line[..colon].Trim() + ": " + value);
                    break;
            }
        }
        return header;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var via in Vias.Via) sb.Append("Via: ").Append(via).Append("\r\n");
        if (To != null) sb.Append("To: ").Append(To).Append("\r\n");
        if (From != null) sb.Append("From: ").Append(From).Append("\r\n");
        if (CallId != null) sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        if (CSeq >= 0) sb.Append("CSeq: ").Append(CSeq.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(CSeqMethod).Append("\r\n");
        if (Contact is { Count: > 0 }) sb.Append("Contact: ").Append(string.Join(", ", Contact.Select(c => c.ToString()))).Append("\r\n");
        if (MaxForwards >= 0) sb.Append("Max-Forwards: ").Append(MaxForwards.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        if (Require != null) sb.Append("Require: ").Append(Require).Append("\r\n");
        if (Supported != null) sb.Append("Supported: ").Append(Supported).Append("\r\n");
        if (Replaces != null) sb.Append("Replaces: ").Append(Replaces).Append("\r\n");
        if (CallInfo != null) sb.Append("Call-Info: ").Append(CallInfo).Append("\r\n");
        if (RSeq >= 0) sb.Append("RSeq: ").Append(RSeq.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        if (RAckRSeq >= 0) sb.Append("RAck: ").Append(RAckRSeq.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(RAckCSeq.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(RAckCSeqMethod).Append("\r\n");
        foreach (var pai in PassertedIdentity) sb.Append("P-Asserted-Identity: ").Append(pai).Append("\r\n");
        if (UserAgent != null) sb.Append("User-Agent: ").Append(UserAgent).Append("\r\n");
        foreach (var unknown in UnknownHeaders) sb.Append(unknown).Append("\r\n");
        if (ContentType != null) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(ContentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        return sb.ToString();
    }
}

public abstract class SIPMessageBase
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    public SIPEndPoint? LocalSIPEndPoint { get; set; }
    public SIPEndPoint? RemoteSIPEndPoint { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        Header.ContentLength = Body == null ? 0 : Encoding.UTF8.GetByteCount(Body);
        return FirstLine + "\r\n" + Header + "\r\n" + Body;
    }
}

public class SIPRequest : SIPMessageBase
{
    private string _methodName;

    public SIPRequest(SIPMethodsEnum method, SIPURI uri)
    {
        Method = method;
        _methodName = method.ToString();
        URI = uri;
    }

    public SIPMethodsEnum Method { get; }
    public SIPURI URI { get; set; }

    /// <summary>The request line: METHOD uri SIP/2.0.</summary>
    public string StatusLine => _methodName + " " + URI + " SIP/2.0";

    protected override string FirstLine => StatusLine;

    public static SIPRequest ParseSIPRequest(SIPMessageBuffer buffer)
    {
        if (buffer.SIPMessageType != SIPMessageTypesEnum.Request)
            throw new FormatException("The SIP message is not a request.");
        var parts = buffer.FirstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) throw new FormatException("Malformed SIP request line: " + buffer.FirstLine);
        var request = new SIPRequest(SIPText.ParseMethod(parts[0]), SIPURI.ParseSIPURI(parts[1]))
        {
            Header = SIPHeader.ParseSIPHeaders(buffer.Headers),
            Body = buffer.Body,
            LocalSIPEndPoint = buffer.LocalSIPEndPoint,
            RemoteSIPEndPoint = buffer.RemoteSIPEndPoint,
        };
        request._methodName = parts[0];
        return request;
    }
}

public class SIPResponse : SIPMessageBase
{
    public SIPResponse(SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        Status = status;
        ReasonPhrase = string.IsNullOrEmpty(reasonPhrase) ? SIPText.ReasonPhrase((int)status) : reasonPhrase;
    }

    public SIPResponseStatusCodesEnum Status { get; set; }
    public int StatusCode => (int)Status;
    public string ReasonPhrase { get; set; }
    public string ShortDescription => StatusCode.ToString(CultureInfo.InvariantCulture) + " " + ReasonPhrase;

    protected override string FirstLine => "SIP/2.0 " + ShortDescription;

    /// <summary>A response to the request, copying its Via, From, To, Call-ID and CSeq.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var source = request.Header;
        var response = new SIPResponse(status, reasonPhrase)
        {
            LocalSIPEndPoint = request.LocalSIPEndPoint,
            RemoteSIPEndPoint = request.RemoteSIPEndPoint,
        };
        var header = response.Header;
        header.Vias.Via.AddRange(source.Vias.Via);
        header.From = source.From == null ? null : SIPFromHeader.ParseFromHeader(source.From.ToString());
        header.To = source.To == null ? null : SIPToHeader.ParseToHeader(source.To.ToString());
        header.CallId = source.CallId;
        header.CSeq = source.CSeq;
        header.CSeqMethod = source.CSeqMethod;
        return response;
    }

    public static SIPResponse ParseSIPResponse(SIPMessageBuffer buffer)
    {
        if (buffer.SIPMessageType != SIPMessageTypesEnum.Response)
            throw new FormatException("The SIP message is not a response.");
        var line = buffer.FirstLine;
        var firstSpace = line.IndexOf(' ');
        var secondSpace = firstSpace < 0 ? -1 : line.IndexOf(' ', firstSpace + 1);
        var codeText = secondSpace < 0 ? line[(firstSpace + 1)..] : line[(firstSpace + 1)..secondSpace];
        if (!int.TryParse(codeText, NumberStyles.None, CultureInfo.InvariantCulture, out var code) || code < 100 || code > 699)
            throw new FormatException("Malformed SIP status line: " + line);
        return new SIPResponse((SIPResponseStatusCodesEnum)code, secondSpace < 0 ? string.Empty : line[(secondSpace + 1)..].Trim())
        {
            Header = SIPHeader.ParseSIPHeaders(buffer.Headers),
            Body = buffer.Body,
            LocalSIPEndPoint = buffer.LocalSIPEndPoint,
            RemoteSIPEndPoint = buffer.RemoteSIPEndPoint,
        };
    }
}

public class SIPEndPoint
{
    public SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port)
    {
        Protocol = protocol;
        Address = address;
        Port = port;
    }

    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint) : this(protocol, endPoint.Address, endPoint.Port)
    {
    }

    public SIPProtocolsEnum Protocol { get; }
    public IPAddress Address { get; }
    public int Port { get; }

    public IPEndPoint GetIPEndPoint() => new(Address, Port);

    public override string ToString() => Protocol + ":" + new IPEndPoint(Address, Port);
}

/// <summary>A SIP message split into its first line, header lines and body.</summary>
public class SIPMessageBuffer
{
    public SIPMessageTypesEnum SIPMessageType { get; private set; } = SIPMessageTypesEnum.Unknown;
    public string FirstLine { get; private set; } = string.Empty;
    public string[] Headers { get; private set; } = [];
    public string? Body { get; private set; }
    public SIPEndPoint? LocalSIPEndPoint { get; private set; }
    public SIPEndPoint? RemoteSIPEndPoint { get; private set; }

    /// <summary>Splits a message; null when the text is not a SIP request or response.</summary>
    public static SIPMessageBuffer? ParseSIPMessage(string message, Encoding headerEncoding, Encoding bodyEncoding,
        SIPEndPoint? localSIPEndPoint, SIPEndPoint? remoteSIPEndPoint)
    {
        var bytes = headerEncoding.GetBytes(message);
        return ParseSIPMessage(bytes, localSIPEndPoint, remoteSIPEndPoint, bodyEncoding);
    }

    /// <summary>Splits a message received as bytes; null when they are not a SIP request or response.</summary>
    public static SIPMessageBuffer? ParseSIPMessage(byte[] buffer, SIPEndPoint? localSIPEndPoint, SIPEndPoint? remoteSIPEndPoint,
        Encoding? bodyEncoding = null)
    {
        if (buffer == null || buffer.Length < 8) return null;
        var headerEnd = FindHeaderEnd(buffer, 0, buffer.Length);
        var headerLength = headerEnd < 0 ? buffer.Length : headerEnd;
        var headerText = Encoding.UTF8.GetString(buffer, 0, headerLength).TrimStart('\r', '\n');
        var lines = UnfoldLines(headerText);
        if (lines.Count == 0) return null;
        var first = lines[0].Trim();
        SIPMessageTypesEnum type;
        if (first.StartsWith("SIP/2.0 ", StringComparison.OrdinalIgnoreCase)) type = SIPMessageTypesEnum.Response;
        else if (first.EndsWith(" SIP/2.0", StringComparison.OrdinalIgnoreCase) && first.IndexOf(' ') > 0) type = SIPMessageTypesEnum.Request;
        else return null;

        string? body = null;
        if (headerEnd >= 0)
        {
            var bodyStart = headerEnd + 4;
            var available = buffer.Length - bodyStart;
            var declared = lines.Skip(1).Select(ContentLengthOf).FirstOrDefault(l => l >= 0, -1);
            var length = declared >= 0 ? Math.Min(declared, available) : available;
            if (length > 0) body = (bodyEncoding ?? Encoding.UTF8).GetString(buffer, bodyStart, length);
        }
        return new SIPMessageBuffer
        {
            SIPMessageType = type,
            FirstLine = first,
            Headers = lines.Skip(1).ToArray(),
            Body = body,
            LocalSIPEndPoint = localSIPEndPoint,
            RemoteSIPEndPoint = remoteSIPEndPoint,
        };
    }

    /// <summary>Offset of the blank line (CRLFCRLF) that ends the headers, or -1.</summary>
    public static int FindHeaderEnd(byte[] buffer, int offset, int count)
    {
        for (var i = offset; i + 3 < offset + count; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                return i;
        }
        return -1;
    }

    /// <summary>The Content-Length value of a header line, or -1 when the line is another header.</summary>
    public static int ContentLengthOf(string headerLine)
    {
        var colon = headerLine.IndexOf(':');
        if (colon <= 0) return -1;
        var name = headerLine[..colon].Trim();
        if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !name.Equals("l", StringComparison.OrdinalIgnoreCase))
            return -1;
        return int.TryParse(headerLine[(colon + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : -1;
    }

    private static List<string> UnfoldLines(string headerText)
    {
        var lines = new List<string>();
        foreach (var raw in headerText.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            if ((line[0] == ' ' || line[0] == '\t') && lines.Count > 0)
                lines[^1] += " " + line.Trim();
            else
                lines.Add(line);
        }
        return lines;
    }
}
