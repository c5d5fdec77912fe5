/*
 * Wraps a System.IO.Ports SerialPort behind ISerialPortConnection: the port is built from
 * validated options, and its data and error events are re-raised from the wrapper itself, with the
 * error type copied into the wrapper's own event args. Open, Close, Read and BytesToRead pass
 * straight through to the port, and Dispose unhooks both handlers before disposing it.
 */
using System;
using System.IO.Ports;
using SolleVia.Location.Core.Options;

namespace SolleVia.Location.Core.Transport;

internal sealed class SerialPortConnectionErrorEventArgs : EventArgs
{
    public SerialPortConnectionErrorEventArgs(SerialError eventType)
    {
        EventType = eventType;
    }

    public SerialError EventType { get; }
}

internal sealed class SystemSerialPortConnection : ISerialPortConnection, IDisposable
{
    private readonly SerialPort _serialPort;

    public SystemSerialPortConnection(SerialPortOptions options)
    {
        _serialPort = CreateSerialPort(options);
        _serialPort.DataReceived += OnDataReceived;
        _serialPort.ErrorReceived += OnErrorReceived;
    }

    internal static SerialPort CreateSerialPort(SerialPortOptions options)
    {
        options.Validate();

        var serialPort = new SerialPort
        {
            PortName = options.PortName,
            BaudRate = options.BaudRate,
            DataBits = options.DataBits,
            StopBits = options.StopBits,
            Parity = options.Parity,
            Handshake = options.Handshake,
            ReadTimeout = options.ReadTimeout,
            DtrEnable = options.DtrEnable
        };

        // RtsEnable is set only when the handshake does not use RTS, because with RequestToSend or
        // RequestToSendXOnXOff the port drives RTS itself and SerialPort rejects setting it.
        if (options.Handshake is not Handshake.RequestToSend and not Handshake.RequestToSendXOnXOff)
        {
            serialPort.RtsEnable = options.RtsEnable;
        }

        return serialPort;
    }

    public bool IsOpen => _serialPort.IsOpen;

    public int BytesToRead => _serialPort.BytesToRead;

    public event EventHandler? DataReceived;

    public event EventHandler<SerialPortConnectionErrorEventArgs>? ErrorReceived;

    public void Open()
    {
        _serialPort.Open();
    }

    public void Close()
    {
        _serialPort.Close();
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        return _serialPort.Read(buffer, offset, count);
    }

    public void Dispose()
    {
        _serialPort.DataReceived -= OnDataReceived;
        _serialPort.ErrorReceived -= OnErrorReceived;
        _serialPort.Dispose();
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // SerialPort raises this on a secondary thread, not the caller's, and handlers see the
        // wrapper, not the SerialPort, as sender.
        DataReceived?.Invoke(this, EventArgs.Empty);
    }

    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        ErrorReceived?.Invoke(this, new SerialPortConnectionErrorEventArgs(e.EventType));
    }
}
