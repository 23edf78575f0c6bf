/*
 * Parses an Intel HEX text file into an array of 16-bit program memory words, with bit 31 set on
 * each word that received data. loadHex reads the file one record line at a time. The helper
 * methods share an offset and an 8-bit running checksum passed by ref: getBegin resets them, the
 * byte and word readers consume hex digit pairs, and getEnd reads the checksum byte and requires
 * the total to wrap to zero. Extended address records set a base that later data records add to
 * their own 16-bit address.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace TalvaTec
{
    class HexOperator
    {
        //----------------------------------------------------------------------
        // 函数名：        hexval
        // 函数功能：      将一个表示16进制数的字符折算成实际的数值
        // 参数：          (in)c 一个表示16进制数的字符
        // 返回值：        实际的数值
        //----------------------------------------------------------------------
        static uint hexval(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return (uint)(c - '0');
            }
            else if (c >= 'a' && c <= 'f')
            {
                return (uint)(c - 'a' + 10);
            }
            else if (c >= 'A' && c <= 'F')
            {
                return (uint)(c - 'A' + 10);
            }
            else
            {
                // Any other character aborts the whole load, including a space or tab inside a
                // record.
                throw new Exception("hex中存在非法字符");
            }
        }

        //----------------------------------------------------------------------
        // 函数名：        getBegin
        // 函数功能：      对一行hex文件，检查开始符号，即行首的':'，不影响CRC
        // 参数：          (in)line 含有':'的当前行
        //                 (io)offset 指向失败的字节或刚结束的字节，方便调错；初始时指向':'
        //                 (io)crc 校验和变量，初始指向0
        // 返回值：        无
        //----------------------------------------------------------------------
        static void getBegin(string line, ref int offset, ref int crc)
        {
            // Resetting both values here keeps each line independent of the previous line's state.
            offset = 0;
            crc = 0;
            // The post-increment leaves offset at 1, the first digit of the length byte.
            if (line[offset++] != ':')
            {
                throw new Exception("hex文件行首必须以':'开头");
            }
        }

        //----------------------------------------------------------------------
        // 函数名：        getByte
        // 函数功能：      读取一个0~255的整数，并计算迭代校验和
        // 参数：          (in)line 待读取的行
        //                 (io)offset 指向失败的字节或刚结束的字节，方便调错；初始时指向开始读取的字节
        //                 (io)crc 校验和变量，初始指向已完成的校验和
        // 返回值：        0~255的整数
        //----------------------------------------------------------------------
        static uint getByte(string line, ref int offset, ref int crc)
        {
            uint low, high, ret;
            // The first digit is the high nibble, so "3F" gives 3<<4 | 15 = 63. A record cut short
            // makes the string indexer throw.
            high = hexval(line[offset++]);
            low = hexval(line[offset++]);
            ret = low | (high << 4);
            crc += (int)ret;
            // The mask keeps crc in 0..255 as the byte sum modulo 256; for example 0xF0 + 0x20 =
            // 0x110 becomes 0x10.
            crc &= 0x0ff;
            return ret;
        }

        //----------------------------------------------------------------------
        // 函数名：        getBeWord
        // 函数功能：      读取一个0~65535的整数，大端存储，并计算迭代校验和
        // 参数：          (in)line 待读取的行
        //                 (io)offset 指向失败的字节或刚结束的字节，方便调错；初始时指向开始读取的字节
        //                 (io)crc 校验和变量，初始指向已完成的校验和
        // 返回值：        0~65535的整数
        //----------------------------------------------------------------------
        static uint getBeWord(string line, ref int offset, ref int crc)
        {
            uint low, high, ret;
            high = getByte(line, ref offset, ref crc);
            low = getByte(line, ref offset, ref crc);
            // The first byte is the high byte, so 0x12 then 0x34 gives 0x1234.
            ret = low | (high << 8);
            return ret;
        }

        //----------------------------------------------------------------------
        // 函数名：        getLeWord
        // 函数功能：      读取一个0~65535的整数，小端存储，并计算迭代校验和
        // 参数：          (in)line 待读取的行
        //                 (io)offset 指向失败的字节或刚结束的字节，方便调错；初始时指向开始读取的字节
        //                 (io)crc 校验和变量，初始指向已完成的校验和
        // 返回值：        0~65535的整数
        //----------------------------------------------------------------------
        static uint getLeWord(string line, ref int offset, ref int crc)
        {
            uint low, high, ret;
            // The first byte is the low byte, so 0x34 then 0x12 gives 0x1234.
            low = getByte(line, ref offset, ref crc);
            high = getByte(line, ref offset, ref crc);
            ret = low | (high << 8);
            return ret;
        }

        //----------------------------------------------------------------------
        // 函数名：        getEnd
        // 函数功能：      读取最后一个数，并检查校验和是否为0
        // 参数：          (io)offset 指向失败的字节或刚结束的字节，方便调错；初始时指向开始读取的字节
        //                 (io)crc 校验和变量，初始指向已完成的校验和
        // 返回值：        无
        //----------------------------------------------------------------------
        static void getEnd(string line, ref int offset, ref int crc)
        {
            // The checksum byte makes the record's byte sum 0 modulo 256; for example, bytes
            // summing to 0xF6 need a checksum of 0x0A.
            getByte(line, ref offset, ref crc);
            if (crc != 0)
            {
                throw new Exception("hex校验和出错");
            }
        }

        //----------------------------------------------------------------------
        // 函数名：        loadHex
        // 函数功能：      加载一个hex文件，提取程序存储器字
        // 参数：          (in)path hex文件的路径
        //                 (io)data 待填入的数组，初始必须为0
        // 返回值：        无
        //----------------------------------------------------------------------
        public static void loadHex(string path, ref uint[] data)
        {
            bool done = false;
            uint offsetHigh = 0;
            string line;
            StreamReader sr = File.OpenText(path);
            // Clearing first lets the later ORs start from zero and leaves bit 31 clear in words
            // no record writes.
            for (int i = 0; i < data.Length; i++) data[i] = 0;
            using (sr) // 读完或出错时都关闭文件
            while (!done && (line = sr.ReadLine()) != null)
            {
                int offset = 0, crc = 0;
                line = line.Trim();
                // Lines shorter than two characters after trimming are skipped, so blank lines
                // between records are accepted.
                if (line.Length < 2) continue;
                getBegin(line, ref offset, ref crc);
                uint length = getByte(line, ref offset, ref crc);
                uint offsetLow = getBeWord(line, ref offset, ref crc);
                uint type = getByte(line, ref offset, ref crc);
                switch (type)
                {
                    case 0x00:
                        for (uint i = 0; i < length; i++)
                        {
                            // The absolute byte address is the base plus the record address plus
                            // the index, and halving it gives the word index. For example, base
                            // 0x10000, address 0x0010 and i = 3 give 0x10013, which is word
                            // 0x8009, odd, so it fills the high byte. An index beyond data.Length
                            // throws.
                            uint newoffset = (offsetHigh + offsetLow + i) >> 1;
                            uint newdata = getByte(line, ref offset, ref crc);
                            if (((offsetHigh + offsetLow + i) & 1) == 0)
                            {
                                // OR keeps the other half of the word if another byte or record
                                // has already written it.
                                data[newoffset] |= newdata & 0x0ff;
                            }
                            else
                            {
                                data[newoffset] |= (newdata << 8) & 0x0ff00;
                            }
                            data[newoffset] |= 0x80000000; // data valid
                        }
                        break;
                    case 0x01:
                        // The end-of-file record stops the loop, but its checksum is still checked
                        // below.
                        done = true;
                        break;
                    case 0x02:
                        offsetHigh = getBeWord(line, ref offset, ref crc);
                        // The segment value is scaled by 16, so 0x1000 gives base 0x10000. The
                        // base stays until the next type 02 or 04 record.
                        offsetHigh <<= 4;
                        break;
                    case 0x04:
                        offsetHigh = getBeWord(line, ref offset, ref crc);
                        // The value forms the upper 16 bits of the address, so 0x0001 gives base
                        // 0x10000.
                        offsetHigh <<= 16;
                        break;
                    default:
                        throw new Exception("未识别的hex记录类型");
                }
                // Types 02 and 04 read exactly one word and type 01 reads none, whatever the
                // length field says. The byte that follows is then taken as the checksum.
                getEnd(line, ref offset, ref crc);
            }
        }
    }
}
