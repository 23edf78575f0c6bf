/*
 * Plays the device side of a serial firmware-update exchange at 9600 baud, 8N1. It waits for a
 * NUL-terminated start request and answers with the program address range. It then reads fixed
 * 66-byte packets, checks each one's byte sum and replies OK or NG. The packet loop ends only when
 * a read times out, after which the timeout goes back to infinite so the next request can wait
 * indefinitely.
 */
using System;
using System.IO.Ports;

namespace simulator
{
    class Program
    {
        static string readstring(SerialPort serialport)
        {
            string s = "";
            char c;
            while ((c = (char)serialport.ReadChar()) != '\0') s += c;
            Console.WriteLine("R [" + s + "]");
            return s;
        }

        static void writestring(SerialPort serialport, string s)
        {
            serialport.Write(s);
            Console.WriteLine("W [" + s + "]");
            // A trailing NUL ends the string for the receiver, mirroring readstring.
            byte[] txb = { 0 };
            serialport.Write(txb, 0, 1);
        }

        static string byte2hex(byte a)
        {
            string hex = "0123456789ABCDEF";
            string s = "";
            // For example, 0x3C picks hex[3] and hex[12], giving "3C".
            s += hex[(a >> 4) & 0xF];
            s += hex[a & 0xF];
            return s;
        }

        static void readpacket(SerialPort serialport)
        {
            int cs;
            // Each packet holds 66 bytes, and its last byte is the checksum of the 65 before it.
            byte[] buf = new byte[32 * 2 + 2];
            int i;
            for(i=0;i< (32 * 2 + 2); i++)
            {
                buf[i] = (byte)serialport.ReadByte();
            };
            cs = 0;
            for(i=0;i< (32 * 2 + 1); i++)
            {
                // The sum is kept mod 256, so bytes 0xF0 and 0x20 give 0x10.
                cs = (cs + buf[i]) & 0xFF;
            };
            Console.Write("R [");
            for (i = 0; i < (32 * 2 + 2); i++) Console.Write(byte2hex(buf[i]) + " ");
            Console.WriteLine("]");
            if (cs == buf[32 * 2 + 1]) writestring(serialport, "WeldeFen Get OK!\n"); else writestring(serialport, "WeldeFen Get NG!\n");
        }

        static void Main(string[] args)
        {
            try
            {
                var serialport = new SerialPort();
                serialport.BaudRate = 9600;
                serialport.DataBits = 8;
                serialport.StopBits = StopBits.One;
                serialport.Parity = Parity.None;
                serialport.Handshake = Handshake.None;
                serialport.ReadTimeout = -1;

                Console.Write("输入端口号：");
                serialport.PortName = Console.ReadLine();
                serialport.Open();

                while (true)
                {
                    // 等待固件更新启动指令
                    while (readstring(serialport) != "WeldeFen Bootloader?\n");
                    // 应答固件更新启动，并指定程序空间地址0x800~0x1FFF
                    writestring(serialport, "WeldeFen Bootloader Start 0x800 0x1FFF\n");
                    // [注意]超时时间需要根据实际情况调整
                    serialport.ReadTimeout = 1000;
                    // 接收固件更新数据（持续接收，接收超时即更新数据传完）
                    try { while (true) { readpacket(serialport); } } catch (Exception) { }
                    // [注意]重新给超时时间赋值，否则无法接收下一次的更新指令
                    serialport.ReadTimeout = -1;
                    // 更新完成，继续循环，等待下一次的更新指令
                    Console.WriteLine("更新完成！");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("异常：" + ex.Message);
            }

            Console.ReadKey();
        }
    }
}
