// Stand-in for the ZylSerialPort library, written for ScaleServerService.
// Only what Scale.cs uses: a SerialPort with a background reader thread raising Received
// (Mono raises no DataReceived). On Windows it hands on to System.IO.Ports.SerialPort (COMn);
// elsewhere Mono's SerialPort can't open a pseudo terminal (it asks for the modem lines), so
// /dev/ttyS(n-1) is set up with stty and read as a file.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ZylSerialPort
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] buffer)
        {
            this.Buffer = buffer;
        }

        public byte[] Buffer { get; private set; }
    }

    public class SerialPort : Component
    {
        private volatile Stream stream;

        private Thread reader;

        public enum SerialCommPort
        {
            Comm_None, Comm_1, Comm_2, Comm_3, Comm_4, Comm_5, Comm_6, Comm_7, Comm_8, Comm_9, Comm_10
        }

        public enum SerialBaudRate
        {
            Baud_300 = 300, Baud_600 = 600, Baud_1200 = 1200, Baud_2400 = 2400, Baud_4800 = 4800,
            Baud_9600 = 9600, Baud_19200 = 19200, Baud_38400 = 38400, Baud_57600 = 57600, Baud_115200 = 115200
        }

        public enum SerialDataWidth
        {
            SevenBits = 7, EightBits = 8
        }

        public enum SerialParityBits
        {
            None = Parity.None, Odd = Parity.Odd, Even = Parity.Even
        }

        public event EventHandler<DataEventArgs> Received;

        public SerialCommPort Port { get; set; }

        public SerialBaudRate BaudRate { get; set; } = SerialBaudRate.Baud_9600;

        public SerialDataWidth DataWidth { get; set; } = SerialDataWidth.EightBits;

        public SerialParityBits ParityBits { get; set; } = SerialParityBits.None;

        public void Open()
        {
            this.Close();

            var n = (int)this.Port;

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var port = new System.IO.Ports.SerialPort("COM" + n, (int)this.BaudRate, (Parity)this.ParityBits, (int)this.DataWidth, StopBits.One);

                port.ReadTimeout = 100;
                port.Open();
                this.stream = port.BaseStream;
            }
            else
            {
                var device = "/dev/ttyS" + (n - 1);
                var parity = this.ParityBits == SerialParityBits.None ? "-parenb" : this.ParityBits == SerialParityBits.Odd ? "parenb parodd" : "parenb -parodd";

                // "min 0 time 1": a read comes back after 0.1 s without data, so the reader can stop.
                var stty = Process.Start(new ProcessStartInfo("stty", $"-F {device} {(int)this.BaudRate} cs{(int)this.DataWidth} {parity} raw -echo min 0 time 1") { UseShellExecute = false });

                stty.WaitForExit();

                if (stty.ExitCode != 0)
                {
                    throw new IOException($"Can't set up {device}.");
                }

                this.stream = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }

            var s = this.stream;

            this.reader = new Thread(() => this.ReadLoop(s)) { IsBackground = true };
            this.reader.Start();
        }

        public void Close()
        {
            var s = this.stream;

            if (s == null)
            {
                return;
            }

            this.stream = null;

            if (this.reader != Thread.CurrentThread)
            {
                this.reader.Join(1000);
            }

            s.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close();
            }

            base.Dispose(disposing);
        }

        private void ReadLoop(Stream s)
        {
            var buffer = new byte[1024];

            while (this.stream == s)
            {
                int n;

                try
                {
                    n = s.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                    return;
                }

                if (n == 0)
                {
                    continue;
                }

                var data = new byte[n];

                Array.Copy(buffer, data, n);

                try
                {
                    this.Received?.Invoke(this, new DataEventArgs(data));
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }
    }
}
