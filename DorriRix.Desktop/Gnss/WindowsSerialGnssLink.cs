/*
 * Wraps a Windows serial port as a GNSS link that passes raw bytes straight through. OpenAsync
 * builds and opens the port, then keeps both the port and its base stream; ReadAsync and
 * WriteAsync only use that stream, and DisposeAsync tears both down. Failures to open come back as
 * status results instead of exceptions. Reads and writes swallow cancellation and I/O errors, so
 * callers see 0 bytes or a silent return. Open, read and write throw ObjectDisposedException once
 * the link is disposed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using DorriRix.Abstractions.Gnss;
using DorriRix.Core.Diagnostics;

namespace DorriRix.Desktop.Gnss;

/// <summary>
/// Windows 환경에서 System.IO.Ports.SerialPort를 활용하여
/// 직렬 포트(COM) 통신 계층을 처리하는 연결 모듈 구현체이다.
///
/// - 캡처 바이너리 스트림을 그대로 전달(Passthrough)한다.
/// - 포트를 열 때 DTR/RTS 신호를 켜 둔다.
/// </summary>
public sealed class WindowsSerialGnssLink : IGnssLink
{
    private SerialPort? _serialPort;
    private Stream? _stream;
    private bool _disposed;

    public GnssLinkCapabilities Capabilities => new(
        CanEnumeratePorts: true,
        CanSendCorrections: true,
        RequiresRuntimePermission: false);

    /// <summary>
    /// True only while the port reports itself open and the link is not disposed; reads and writes
    /// check this, so a port that has closed turns them into no-ops.
    /// </summary>
    public bool IsOpen => _serialPort?.IsOpen == true && !_disposed;

    public ValueTask<GnssLinkOpenResult> OpenAsync(GnssLinkOptions options, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A second open keeps the existing port and returns Opened; apart from the name shown in
        // the message, the new options are ignored.
        if (IsOpen)
        {
            AppLogger.Warn("SERIAL", $"포트가 이미 열려 있습니다: {options.PortName}");
            return ValueTask.FromResult(GnssLinkOpenResult.Opened($"이미 열려 있음: {options.PortName}"));
        }

        try
        {
            AppLogger.Info("SERIAL", $"직렬 포트 연결 시도: {options.PortName} ({options.BaudRate} bps)");
            // Framing is fixed at 8 data bits, no parity and one stop bit; only the port name and
            // baud rate come from options.
            var serialPort = new SerialPort(options.PortName, options.BaudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 2000,
                WriteTimeout = 2000,
                DtrEnable = true, // DTR 신호 활성화
                RtsEnable = true  // RTS 신호도 활성화
            };

            serialPort.Open();

            // Both fields are set only after Open succeeds, so a failed open leaves the link not
            // open.
            _serialPort = serialPort;
            _stream = serialPort.BaseStream;

            AppLogger.Info("SERIAL", $"직렬 포트 열기 성공: {options.PortName} ({options.BaudRate} bps, DTR/RTS On)");
            return ValueTask.FromResult(GnssLinkOpenResult.Opened($"포트 열기 성공: {options.PortName} ({options.BaudRate}bps)"));
        }
        catch (UnauthorizedAccessException ex)
        {
            // Windows reports a port held by another program as access denied, so this case alone
            // maps to PortBusy and not DeviceNotFound.
            AppLogger.Error("SERIAL", $"포트 접근 거부 (다른 프로그램에서 사용 중): {options.PortName}", ex);
            return ValueTask.FromResult(new GnssLinkOpenResult(
                GnssLinkStatus.PortBusy,
                $"포트 접근 거부 (다른 프로그램에서 사용 중일 수 있습니다): {options.PortName} ({ex.Message})"));
        }
        catch (FileNotFoundException ex)
        {
            // FileNotFoundException derives from IOException, so this catch must stay above the
            // IOException one for a missing port to get its own message.
            AppLogger.Error("SERIAL", $"포트를 찾을 수 없음: {options.PortName}", ex);
            return ValueTask.FromResult(new GnssLinkOpenResult(
                GnssLinkStatus.DeviceNotFound,
                $"지정한 포트를 찾을 수 없습니다: {options.PortName} ({ex.Message})"));
        }
        catch (IOException ex)
        {
            AppLogger.Error("SERIAL", $"포트 I/O 오류: {options.PortName}", ex);
            return ValueTask.FromResult(new GnssLinkOpenResult(
                GnssLinkStatus.DeviceNotFound,
                $"포트 I/O 오류 발생: {options.PortName} ({ex.Message})"));
        }
        catch (Exception ex)
        {
            // Anything else, such as an invalid name or baud rate rejected by the SerialPort
            // constructor, is also reported as DeviceNotFound.
            AppLogger.Error("SERIAL", $"포트 열기 실패: {options.PortName}", ex);
            return ValueTask.FromResult(new GnssLinkOpenResult(
                GnssLinkStatus.DeviceNotFound,
                $"포트 열기 실패: {options.PortName} ({ex.Message})"));
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_stream is null || !IsOpen)
        {
            // Zero is also returned on cancellation or an I/O error, so a caller cannot tell a
            // closed link, a cancel or a failed read apart by the result.
            return 0;
        }

        try
        {
            return await _stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_stream is null || !IsOpen)
        {
            return;
        }

        try
        {
            await _stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            // If the write or the flush is cancelled or hits an I/O error, the method still
            // returns normally, so the caller gets no sign that the bytes were not sent.
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 취소는 무시한다
        }
        catch (IOException)
        {
            // I/O 오류는 무시한다
        }
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        // The flag is set before cleanup, so repeat calls return at once and other methods throw
        // even if the cleanup below fails.
        _disposed = true;

        try
        {
            // The base stream is disposed first, then the port is closed and disposed; any
            // exception here is only logged as a warning.
            _stream?.Dispose();
            _stream = null;

            if (_serialPort?.IsOpen == true)
            {
                _serialPort.Close();
            }

            _serialPort?.Dispose();
            _serialPort = null;
            AppLogger.Info("SERIAL", "직렬 포트 연결 해제 및 리소스 해제 완료");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SERIAL", $"포트 해제 중 예외 무시: {ex.Message}");
        }

        return ValueTask.CompletedTask;
    }
}
