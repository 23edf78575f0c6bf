using System;
using System.IO.Ports;

namespace TalvaTec
{
    static class UpdateOperator
    {
        //----------------------------------------------------------------------
        // 函数名：        writeString
        // 函数功能：      发送一个字符串，并以一个0字节结尾
        // 参数：          (in)port 已打开的串口
        //                 (in)s 待发送的字符串
        // 返回值：        无
        //----------------------------------------------------------------------
        static void writeString(SerialPort port, string s)
        {
            port.Write(s);
            port.Write(new byte[] { 0 }, 0, 1);
        }

        //----------------------------------------------------------------------
        // 函数名：        readString
        // 函数功能：      接收一个以0字节结尾的字符串，超时则抛出异常
        // 参数：          (in)port 已打开的串口
        // 返回值：        接收到的字符串（不含0字节）
        //----------------------------------------------------------------------
        static string readString(SerialPort port)
        {
            string s = "";
            char c;
            while ((c = (char)port.ReadChar()) != '\0') s += c;
            return s;
        }

        //----------------------------------------------------------------------
        // 函数名：        update
        // 函数功能：      通过bootloader协议，把程序存储器字写入设备
        // 参数：          (in)portName 串口名
        //                 (in)data loadHex填好的程序存储器字，bit31表示该字存在
        //                 (in)log 输出过程信息
        // 返回值：        无
        //----------------------------------------------------------------------
        public static void update(string portName, uint[] data, Action<string> log)
        {
            using (SerialPort port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One))
            {
                port.Handshake = Handshake.None;
                port.ReadTimeout = 1000;
                port.Open();

                // 启动固件更新，设备应答程序空间地址，如"WeldeFen Bootloader Start 0x800 0x1FFF\n"
                writeString(port, "WeldeFen Bootloader?\n");
                string reply = readString(port);
                string[] parts = reply.Split(' ');
                if (!reply.StartsWith("WeldeFen Bootloader Start ") || parts.Length != 5)
                {
                    throw new Exception("设备应答出错：" + reply);
                }
                uint begin = Convert.ToUInt32(parts[3], 16);
                uint end = Convert.ToUInt32(parts[4].Trim(), 16);
                log("程序空间：0x" + begin.ToString("X") + "~0x" + end.ToString("X"));

                // 每32个字一包：块号、32个字（低字节在前）、校验和
                int count = 0;
                for (uint block = begin / 32; block <= end / 32; block++)
                {
                    byte[] buf = new byte[32 * 2 + 2];
                    bool valid = false;
                    buf[0] = (byte)block;
                    for (uint i = 0; i < 32; i++)
                    {
                        uint addr = block * 32 + i;
                        if (addr >= begin && addr <= end && (data[addr] & 0x80000000) != 0) valid = true;
                        buf[1 + i * 2] = (byte)data[addr];
                        buf[2 + i * 2] = (byte)(data[addr] >> 8);
                    }
                    if (!valid) continue;
                    for (int i = 0; i < 32 * 2 + 1; i++) buf[32 * 2 + 1] += buf[i];
                    port.Write(buf, 0, buf.Length);
                    reply = readString(port);
                    if (reply != "WeldeFen Get OK!\n")
                    {
                        throw new Exception("块0x" + block.ToString("X") + "写入失败：" + reply);
                    }
                    count++;
                }
                log("已发送" + count + "个数据包，更新完成");
            }
        }
    }
}
