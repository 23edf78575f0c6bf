using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TalvaTec
{
    // 用socat做一对pty，在设备端运行模拟器；需在stubs/run.sh下运行（LD_PRELOAD串口替身）
    public class BootloaderTests : IDisposable
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Process socat, simulator;
        StringBuilder output = new StringBuilder();

        public BootloaderTests()
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/pc pty,raw,echo=0,link=" + dir + "/dev");
            for (int i = 0; i < 50 && !File.Exists(dir + "/dev"); i++) Thread.Sleep(100);
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simulator.exe"));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            simulator = Process.Start(info);
            simulator.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            simulator.BeginOutputReadLine();
            simulator.StandardInput.WriteLine(dir + "/dev");
            Thread.Sleep(2000); // 等模拟器打开串口
        }

        public void Dispose()
        {
            simulator.Kill();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        static string readReply(SerialPort port)
        {
            string s = "";
            int c;
            while ((c = port.ReadByte()) != 0) s += (char)c;
            return s;
        }

        [Fact]
        public void simulatorAnswersHandshakeAndPackets()
        {
            using (SerialPort port = new SerialPort(dir + "/pc") { ReadTimeout = 3000 })
            {
                port.Open();
                port.Write("WeldeFen Bootloader?\n\0");
                Assert.Equal("WeldeFen Bootloader Start 0x800 0x1FFF\n", readReply(port));
                byte[] packet = new byte[66];
                for (int i = 0; i < 65; i++) packet[65] += packet[i] = (byte)(i * 7);
                port.Write(packet, 0, 66);
                Assert.Equal("WeldeFen Get OK!\n", readReply(port));
                packet[65]++;
                port.Write(packet, 0, 66);
                Assert.Equal("WeldeFen Get NG!\n", readReply(port));
            }
        }

        [Fact]
        public void updateSendsLoadedWords()
        {
            uint[] data = HexOperatorTests.load(":020000040000FA", ":0410000034127856D8", ":02400E00FF3F72", ":00000001FF");
            UpdateOperator.update(dir + "/pc", data, s => { });
            Thread.Sleep(500);
            string text;
            lock (output) text = output.ToString();
            // 只有块0x40在程序空间内；配置字0x2007不在其中
            Assert.Contains("R [40 34 12 78 56 00 00 ", text);
            Assert.Single(Regex.Matches(text, @"R \[[0-9A-F]{2} "));
            Assert.Contains("W [WeldeFen Get OK!", text);
        }
    }
}
