/*
 * Splits a count of report records into pages, and runs a serial-port link to a measuring device.
 * ReportLayoutBuilder turns a record count into start and take ranges: up to 8 records on the
 * first page, up to 29 on each middle page, and the rest on the last page. SerialPortService holds
 * one SerialPort. StartAutoConnect tries to connect at once, then a 2-second timer retries
 * TryConnect while the port is closed. Incoming bytes reach callers either through a blocking
 * ReadResponse or through the DataReceived event. The _readingResponse flag they share stops the
 * event handler from consuming bytes that ReadLine is waiting for.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Model;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Service
{
    public sealed record QualityReportData(
        List<MeasurementItem> Records,
        QualityReportContext Context,
        ProductDefinition Product,
        ProjectData Project,
        List<StandardSampleData> Standards,
        List<MeasurementRecordData> CommonRecords,
        CommonQcReportTable CommonTable);

    public sealed record QualityReportContext(string ReportNumber, DateTime GeneratedAt, QualityReportInfo Info);

    /// <summary>
    /// StartIndex is a zero-based offset into the record list, and TakeCount is how many records
    /// that page shows.
    /// </summary>
    public sealed record ReportPagePlan(int StartIndex, int TakeCount);

    public static class ReportLayoutBuilder
    {
        private const int FirstPageRecordCount = 8;
        private const int ContinuedPageRecordCount = 29;
        private const int LastPageRecordCount = 20;

        /// <summary>
        /// Example for 50 records: the first page is (0,8) and 42 remain. Since 42 &gt; 20, the
        /// next take is min(29, 50-8-20) = 22, giving (8,22). Now exactly 20 remain, so the loop
        /// ends and the last page is (30,20). For 5 records the only plan is (0,5).
        /// </summary>
        public static List<ReportPagePlan> CreatePagePlans(int recordCount)
        {
            var plans = new List<ReportPagePlan>();
            // Zero records still produce one empty plan (0,0) instead of an empty list.
            if (recordCount == 0)
            {
                plans.Add(new ReportPagePlan(0, 0));
                return plans;
            }

            var start = 0;
            var first = Math.Min(FirstPageRecordCount, recordCount);
            plans.Add(new ReportPagePlan(start, first));
            start += first;

            // The loop runs only while more than 20 records remain, so the final page never holds
            // more than 20.
            while (recordCount - start > LastPageRecordCount)
            {
                // Subtracting LastPageRecordCount keeps 20 records back for the final page, which
                // makes a middle page shorter than 29 when fewer would remain.
                var take = Math.Min(ContinuedPageRecordCount, recordCount - start - LastPageRecordCount);
                plans.Add(new ReportPagePlan(start, take));
                start += take;
            }

            if (start < recordCount)
            {
                plans.Add(new ReportPagePlan(start, recordCount - start));
            }

            return plans;
        }
    }

    [Obsolete("Main workflow uses Core.Services.DeviceCommunicationService and transport abstractions. Keep this legacy JSON/9600 service only for compatibility review.")]
    public partial class SerialPortService : IDisposable
    {
        private SerialPort _serialPort;
        private System.Timers.Timer _connectionTimer;
        private bool _disposed = false;
        /// <summary>
        /// Volatile because SerialPort raises DataReceived on a separate thread while ReadResponse
        /// runs on the caller's thread.
        /// </summary>
        private volatile bool _readingResponse;

        // CH340驱动参数
        private const int CH340_VID = 0x1A86;
        private const int CH340_PID = 0x7523;

        public event Action<bool> ConnectionStatusChanged;
        public event Action<string> DataReceived;
        public event Action<string> ErrorOccurred;

        public bool IsConnected => _serialPort?.IsOpen ?? false;
        public string PortName => _serialPort?.PortName;

        public SerialPortService()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so retries run off the
            // caller's thread.
            _connectionTimer = new System.Timers.Timer(2000); // 每2秒检测一次
            _connectionTimer.Elapsed += ConnectionTimer_Elapsed;
        }

        #region 设备连接

        public void StartAutoConnect()
        {
            TryConnect();
            _connectionTimer?.Start();
        }

        public void StopAutoConnect()
        {
            _connectionTimer?.Stop();
        }

        private void ConnectionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsConnected)
            {
                TryConnect();
            }
        }

        public bool TryConnect()
        {
            // Returns true without searching when the port is already open.
            if (IsConnected) return true;

            try
            {
                // A null or empty port name makes the method return false without raising
                // ErrorOccurred.
                string portName = FindCH340Port();
                if (!string.IsNullOrEmpty(portName))
                {
                    return Connect(portName);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"搜索设备时出错: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Opens the port at 8 data bits, no parity, one stop bit and no handshake.
        /// ConnectionStatusChanged(true) fires only after Open succeeds, and any failure reports
        /// the error, raises false and returns false.
        /// </summary>
        public bool Connect(string portName, int baudRate = 9600)
        {
            try
            {
                // 关闭现有连接
                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort.Close();
                }

                _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    Handshake = Handshake.None
                };

                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.ErrorReceived += SerialPort_ErrorReceived;

                _serialPort.Open();
                ConnectionStatusChanged?.Invoke(true);

                return true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"连接失败: {ex.Message}");
                ConnectionStatusChanged?.Invoke(false);
                return false;
            }
        }

        public void Disconnect()
        {
            try
            {
                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort.Close();
                    ConnectionStatusChanged?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"断开连接失败: {ex.Message}");
            }
        }

        public bool SendCommand(string command)
        {
            try
            {
                if (_serialPort?.IsOpen ?? false)
                {
                    // WriteLine appends the port's NewLine string to the command.
                    _serialPort.WriteLine(command);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"发送命令失败: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns the trimmed line, or null when the port is closed, the read times out or the
        /// read fails. Only non-timeout errors raise ErrorOccurred. The timeout set here stays on
        /// the port for later reads.
        /// </summary>
        public string ReadResponse(int timeoutMs = 1000)
        {
            _readingResponse = true;
            try
            {
                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort.ReadTimeout = timeoutMs;
                    return _serialPort.ReadLine().Trim();
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"读取响应失败: {ex.Message}");
            }
            finally
            {
                _readingResponse = false;
            }

            return null;
        }

        #endregion

        #region 串口事件处理

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Skipped while ReadResponse is active, so the bytes stay buffered for ReadLine.
                // Otherwise the raw chunk is forwarded and may hold a partial line.
                if (!_readingResponse && (_serialPort?.IsOpen ?? false) && _serialPort.BytesToRead > 0)
                {
                    string data = _serialPort.ReadExisting();
                    DataReceived?.Invoke(data);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"接收数据错误: {ex.Message}");
            }
        }

        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            ErrorOccurred?.Invoke($"串口错误: {e.EventType}");

            // Frame and overrun errors announce a lost connection, but the port is not closed
            // here, so IsConnected can still report true.
            if (e.EventType == SerialError.Frame || e.EventType == SerialError.RXOver)
            {
                ConnectionStatusChanged?.Invoke(false);
            }
        }

        #endregion

        #region 设备信息

        public DeviceInfo GetDeviceInfo()
        {
            return new DeviceInfo
            {
                IsConnected = IsConnected,
                Name = IsConnected ? "光泽度测量仪" : "未连接",
                SerialNumber = IsConnected ? PortName ?? "未知" : "---"
            };
        }

        #endregion

        #region 资源管理

        public void Dispose()
        {
            // The _disposed flag makes repeat calls do nothing. The timer is stopped before the
            // port closes so no reconnect attempt follows.
            if (!_disposed)
            {
                _disposed = true;
                _connectionTimer?.Stop();
                _connectionTimer?.Dispose();

                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort.Close();
                }
                _serialPort?.Dispose();
            }
        }

        #endregion
    }
}
