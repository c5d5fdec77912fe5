using System.IO.Ports;

namespace SolleVia.Location.Core.Options;

/// <summary>
/// Configuration options for serial port communication.
/// </summary>
public class SerialPortOptions
{
    /// <summary>
    /// Gets or sets the serial port name (e.g., "COM1", "/dev/ttyUSB0").
    /// </summary>
    public required string PortName
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the baud rate.
    /// </summary>
    public int BaudRate
    {
        get;
        set;
    } = 9600;

    /// <summary>
    /// Gets or sets the data bits.
    /// </summary>
    public int DataBits
    {
        get;
        set;
    } = 8;

    /// <summary>
    /// Gets or sets the stop bits.
    /// </summary>
    public StopBits StopBits
    {
        get;
        set;
    } = StopBits.One;

    /// <summary>
    /// Gets or sets the parity.
    /// </summary>
    public Parity Parity
    {
        get;
        set;
    } = Parity.None;

    /// <summary>
    /// Gets or sets the handshake protocol.
    /// </summary>
    public Handshake Handshake
    {
        get;
        set;
    } = Handshake.None;

    /// <summary>
    /// Gets or sets a value indicating whether DTR is enabled.
    /// </summary>
    public bool DtrEnable
    {
        get;
        set;
    } = false;

    /// <summary>
    /// Gets or sets a value indicating whether RTS is enabled.
    /// </summary>
    public bool RtsEnable
    {
        get;
        set;
    } = false;

    /// <summary>
    /// Gets or sets the read timeout in milliseconds.
    /// </summary>
    public int ReadTimeout
    {
        get;
        set;
    } = Timeout.Infinite;

    /// <summary>
    /// Gets or sets a value indicating whether to automatically reconnect.
    /// </summary>
    public bool AutoReconnect
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Gets or sets the delay in milliseconds between reconnection attempts.
    /// </summary>
    public int ReconnectDelayMs
    {
        get => _reconnectDelayMs;
        set
        {
            // Rejects zero and negative delays at assignment time, so a reconnect loop can never
            // spin without pausing; Validate does not need to recheck it.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1, nameof(ReconnectDelayMs));
            _reconnectDelayMs = value;
        }
    }

    public FramingStrategy FramingStrategy
    {
        get;
        set;
    }

    public int IdleTimeoutMs
    {
        get;
        set;
    } = 500;

    public string EsnTerminatorPattern
    {
        get;
        set;
    } = @"^\s*ESN\s+\S+\s*$";

    public int MaxRecordBytes
    {
        get;
        set;
    } = 1 * 1024 * 1024;

    /// <summary>
    /// Backing field starts at 5000 so the default bypasses the setter's range check.
    /// </summary>
    private int _reconnectDelayMs = 5000;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PortName))
        {
            throw new ArgumentException("Serial port name is required", nameof(PortName));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(BaudRate, 1, nameof(BaudRate));

        // Serial hardware frames carry five to eight data bits; values outside that range are
        // rejected before the port is opened.
        if (DataBits is < 5 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(DataBits), DataBits, "Data bits must be between 5 and 8");
        }

        if (!Enum.IsDefined(StopBits))
        {
            throw new ArgumentOutOfRangeException(nameof(StopBits), StopBits, "Unsupported stop bits value");
        }

        // StopBits.None is a defined enum member, so the IsDefined check above lets it through and
        // it needs its own rejection.
        if (StopBits == StopBits.None)
        {
            throw new ArgumentOutOfRangeException(nameof(StopBits), StopBits, "StopBits.None is not supported");
        }

        // Two stop bits are only accepted with six or more data bits; five data bits pair with one
        // or one-and-a-half.
        if (DataBits == 5 && StopBits == StopBits.Two)
        {
            throw new ArgumentException("Five data bits cannot be combined with two stop bits", nameof(StopBits));
        }

        // The pattern binds as DataBits is (6 or 7 or 8), so one-and-a-half stop bits are accepted
        // only with five data bits.
        if (DataBits is 6 or 7 or 8 && StopBits == StopBits.OnePointFive)
        {
            throw new ArgumentException("One-and-a-half stop bits require five data bits", nameof(StopBits));
        }

        if (!Enum.IsDefined(Parity))
        {
            throw new ArgumentOutOfRangeException(nameof(Parity), Parity, "Unsupported parity value");
        }

        if (!Enum.IsDefined(Handshake))
        {
            throw new ArgumentOutOfRangeException(nameof(Handshake), Handshake, "Unsupported handshake value");
        }

        // The pattern binds as Handshake is (RequestToSend or RequestToSendXOnXOff), so any other
        // handshake allows a manual RTS setting.
        if (RtsEnable && Handshake is Handshake.RequestToSend or Handshake.RequestToSendXOnXOff)
        {
            throw new ArgumentException("RTS cannot be manually enabled when RTS/CTS handshaking controls the signal", nameof(RtsEnable));
        }

        // Timeout.Infinite is -1, the only negative value accepted; zero is a valid non-blocking
        // timeout.
        if (ReadTimeout < 0 && ReadTimeout != Timeout.Infinite)
        {
            throw new ArgumentOutOfRangeException(nameof(ReadTimeout), ReadTimeout, $"Read timeout must be non-negative or {Timeout.Infinite} for infinite");
        }
    }
}
