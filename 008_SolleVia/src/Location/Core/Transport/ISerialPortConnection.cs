namespace SolleVia.Location.Core.Transport;

/// <summary>
/// The serial port operations <see cref="SerialPortTransport"/> uses.
/// </summary>
internal interface ISerialPortConnection : IDisposable
{
    bool IsOpen { get; }

    int BytesToRead { get; }

    event EventHandler? DataReceived;

    event EventHandler<SerialPortConnectionErrorEventArgs>? ErrorReceived;

    void Open();

    void Close();

    int Read(byte[] buffer, int offset, int count);
}
