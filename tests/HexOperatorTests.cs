using System;
using System.IO;
using Xunit;

namespace TalvaTec
{
    public class HexOperatorTests
    {
        internal static uint[] load(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            uint[] data = new uint[0x10000];
            HexOperator.loadHex(path, ref data);
            return data;
        }

        [Fact]
        public void loadHexFillsWordsAndValidBits()
        {
            uint[] data = load(":020000040001F9", ":030000003412783F", ":0100030056A6", ":00000001FF");
            Assert.Equal(0x80001234u, data[0x8000]);
            Assert.Equal(0x80005678u, data[0x8001]);
            Assert.Equal(0u, data[0x8002]);
        }

        [Fact]
        public void loadHexErrors()
        {
            Assert.Equal("hex文件行首必须以':'开头", Assert.Throws<Exception>(() => load("00000001FF")).Message);
            Assert.Equal("hex中存在非法字符", Assert.Throws<Exception>(() => load(":0G000001FF")).Message);
            Assert.Equal("hex校验和出错", Assert.Throws<Exception>(() => load(":00000001FE")).Message);
            Assert.Equal("未识别的hex记录类型", Assert.Throws<Exception>(() => load(":00000007F9")).Message);
        }
    }
}
