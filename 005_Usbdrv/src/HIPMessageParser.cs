/*
 * Turns the raw bytes held in the GATT database into request objects, and builds framed responses
 * back into it. ParseRequest takes the mobile-to-host buffer and AES-decrypts it when the link is
 * secured. It then checks the frame (command byte, status byte, 2-byte TLV length, TLV bytes,
 * 2-byte CRC16 over header and TLVs) and passes the TLV bytes to ParseTLV, which decodes only the
 * TLV types each request command accepts. CreateResponse encodes TLV messages and frames them the
 * same way, and WriteHeliosData pads and encrypts the frame when secured before filling the
 * host-to-mobile buffers. One MemoryStream, with a reader and a writer over it, is reused and
 * cleared by every step, so one parse or build must finish before the next begins.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Usbdrv
{
    internal class HIPMessageParser
    {
        /// <summary>
        /// Frame header: command byte, status byte and a 2-byte TLV length.
        /// </summary>
        private const int HEADER_SIZE = 4;
        /// <summary>
        /// CRC16 trailer that follows the TLV bytes.
        /// </summary>
        private const int CRC_SIZE = 2;
        /// <summary>
        /// Each TLV starts with a 2-byte big-endian word that holds a 6-bit type and a 10-bit
        /// length.
        /// </summary>
        private const int TLV_HEADER_SIZE = 2;
        private GattDB _gatt;           // Gatt DB。
        private MemoryStream _stream;           // メモリストリーム。
        private BinaryReader _reader;           // メモリストリームから読み込むリーダー。
        private BinaryWriter _writer;           // メモリストリームに書き込むライター。

        // コンストラクタ。
        public HIPMessageParser(GattDB gatt)
        {
            _gatt = gatt;
            _stream = new MemoryStream();
            // The reader and the writer wrap the same stream, so any read or write moves the one
            // shared position.
            _reader = new BinaryReader(_stream, Encoding.ASCII);
            _writer = new BinaryWriter(_stream, Encoding.ASCII);
        }

        // リクエスト。
        public HIPMessage ParseRequest(bool isCommSecured, Crypto crypto)
        {
            // メモリストリームをクリア。
            ClearStream();
            HIPMessage msg = new HIPMessage();
            // モバイル側からのデータをメモリストリームに書く。
            WriteMobileDataToStream(isCommSecured, crypto);
            // ヘッダーサイズを調べる。
            if (_stream.Length < (HEADER_SIZE + CRC_SIZE))
            {
                // A frame needs at least the 4-byte header and the 2-byte CRC, so anything under 6
                // bytes is rejected before any read.
                throw new ParserException("Invalid header size", ParseError.InvalidHeaderSize);
            }
            // ヘッダーの内容を解析する。
            byte cmd = _reader.ReadByte();                                               // コマンド。(1Byte)
            byte status = _reader.ReadByte();                                            // ステータス。(1Byte)
            // BinaryReader reads this little-endian, which matches how CreateResponse writes it
            // with BitConverter on a little-endian machine.
            ushort length = _reader.ReadUInt16();                                        // TLVデータの長さ。(2Byte)
            // The declared length must leave room for the header and the CRC; for example, a
            // 10-byte stream allows a length of at most 4. Bytes after the CRC, such as padding
            // added before encryption, are never read.
            if (length > _reader.BaseStream.Length - HEADER_SIZE - CRC_SIZE)
            {
                throw new ParserException("Invalid data length", ParseError.InvalidDataLength) { Data = { { "length", length } } };
            }
            byte[] data = _reader.ReadBytes(length);
            // CRCを取得する。
            ushort crc = _reader.ReadUInt16();
            // CRCを調べる。
            bool isValidCrc = new CRC16().Calc(_stream.ToArray().Take(HEADER_SIZE + length).ToArray()) == crc;
            // The CRC was computed over the header and TLV bytes only, taken from the start of the
            // stream, and it is checked before the command byte is trusted.
            if (!isValidCrc)
            {
                throw new ParserException("Invalid CRC", ParseError.InvalidCrc);
            }
            // コマンドをみて、処理する。
            if (!Enum.IsDefined(typeof(HIPMessageCommand), (int)cmd))
            {
                // The failing command byte is attached to the exception's Data under "command".
                throw new ParserException("Invalid command", ParseError.InvalidCommand) { Data = { { "command", cmd } } };
            }
            msg.Command = (HIPMessageCommand)cmd;
            // TLVデータを解析する。
            if (data.Length > 0)
            {
                // ParseTLV clears and reuses the shared stream, so the TLV bytes must already be
                // copied out, which ReadBytes has done.
                ParseTLV(msg, data.Take(length).ToArray());
            }
            return msg;
        }

        // TLVを解析する。
        private void ParseTLV(HIPMessage msg, byte[] data)
        {
            // メモリストリームをクリア。
            ClearStream();
            // データをメモリストリームに書く。
            _stream.Write(data, 0, data.Length);
            _stream.Position = 0;
            // Walks the TLVs until the position reaches the end of the TLV bytes; each branch
            // reads a header, checks the remaining length, and then either skips or decodes one
            // entry.
            while (_stream.Position < data.Length)
            {
                // GetPubKeyReq。
                if (msg.Command == HIPMessageCommand.GetPubKeyReq)
                {
                    // データを調べる。
                    if (_stream.Length - _stream.Position < TLV_HEADER_SIZE)
                    {
                        throw new ParserException("Invalid header size", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプとメッセージ長を取得する。
                    ushort bin = BitConverter.ToUInt16(_reader.ReadBytes(TLV_HEADER_SIZE).Reverse().ToArray(), 0);
                    // The two header bytes are reversed before BitConverter, so on a little-endian
                    // machine they read big-endian; for example, bytes 0x08 0x05 give 0x0805, type
                    // 0x0805 >> 10 = 2 and length 0x0805 & 0x3FF = 5.
                    TLVMessageType type = (TLVMessageType)(bin >> 10);
                    int messageLength = bin & ((1 << 10) - 1);
                    // メッセージ長を調べる。
                    if (_stream.Length - _stream.Position < messageLength)
                    {
                        // The length is checked against what remains, so a truncated TLV fails
                        // here rather than giving a short read.
                        throw new ParserException("Invalid TLV message length", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプを調べる。
                    if (!Enum.IsDefined(typeof(TLVMessageType), (int)type))
                    {
                        // 未定義のTLVはスキップする。
                        _stream.Seek(messageLength, SeekOrigin.Current);
                        // An unknown type code is skipped by seeking past its value, so it does
                        // not stop the rest of the TLVs from being parsed.
                        continue;
                    }
                    switch (type)
                    {
                        // Keyid is kept as raw bytes, while Authid becomes a Guid, whose
                        // byte-array constructor throws unless it gets exactly 16 bytes. A
                        // zero-length entry of either type adds nothing.
                        case TLVMessageType.Keyid:
                        case TLVMessageType.Authid:
                            {
                                byte[] d = null;
                                // 可変長データ。
                                if (messageLength > 0)
                                {
                                    d = _reader.ReadBytes(messageLength);
                                    if (type == TLVMessageType.Keyid)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Keyid, Data = d });
                                    if (type == TLVMessageType.Authid)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Authid, Data = new Guid(d) });
                                }
                            }
                            break;
                        default:
                            // Defined types that this command does not accept are errors, unlike
                            // undefined ones, which are skipped.
                            throw new ParserException("Invalid TLV message type", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                }
                // StartSecureReq。
                else if (msg.Command == HIPMessageCommand.StartSecureReq)
                {
                    // データを調べる。
                    if (_stream.Length - _stream.Position < TLV_HEADER_SIZE)
                    {
                        throw new ParserException("Invalid header size", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプとメッセージ長を取得する。
                    ushort bin = BitConverter.ToUInt16(_reader.ReadBytes(TLV_HEADER_SIZE).Reverse().ToArray(), 0);
                    TLVMessageType type = (TLVMessageType)(bin >> 10);
                    int messageLength = bin & ((1 << 10) - 1);
                    // メッセージ長を調べる。
                    if (_stream.Length - _stream.Position < messageLength)
                    {
                        throw new ParserException("Invalid TLV message length", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプを調べる。
                    if (!Enum.IsDefined(typeof(TLVMessageType), (int)type))
                    {
                        // 未定義のTLVはスキップする。
                        _stream.Seek(messageLength, SeekOrigin.Current);
                        continue;
                    }
                    switch (type)
                    {
                        case TLVMessageType.Keyid:
                        // Algo keeps only the first value byte, while Keyid and Secret keep all
                        // their bytes. Zero-length entries add nothing.
                        case TLVMessageType.Algo:
                        case TLVMessageType.Secret:
                            {
                                byte[] d = null;
                                // 可変長データ。
                                if (messageLength > 0)
                                {
                                    d = _reader.ReadBytes(messageLength);
                                    if (type == TLVMessageType.Algo)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Algo, Data = d[0] });
                                    if (type == TLVMessageType.Keyid)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Keyid, Data = d });
                                    if (type == TLVMessageType.Secret)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Secret, Data = d });
                                }
                            }
                            break;
                        default:
                            throw new ParserException("Invalid TLV message type", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                }
                // GetCredentialsReq。
                else if (msg.Command == HIPMessageCommand.GetCredentialsReq)
                {
                    // データを調べる。
                    if (_stream.Length - _stream.Position < TLV_HEADER_SIZE)
                    {
                        throw new ParserException("Invalid header size", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプとメッセージ長を取得する。
                    ushort bin = BitConverter.ToUInt16(_reader.ReadBytes(TLV_HEADER_SIZE).Reverse().ToArray(), 0);
                    TLVMessageType type = (TLVMessageType)(bin >> 10);
                    int messageLength = bin & ((1 << 10) - 1);
                    // メッセージ長を調べる。
                    if (_stream.Length - _stream.Position < messageLength)
                    {
                        throw new ParserException("Invalid TLV message length", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                    // メッセージタイプを調べる。
                    if (!Enum.IsDefined(typeof(TLVMessageType), (int)type))
                    {
                        // 未定義のTLVはスキップする。
                        _stream.Seek(messageLength, SeekOrigin.Current);
                        continue;
                    }
                    switch (type)
                    {
                        // The PIN arrives as ASCII digits and is stored as an int; for example,
                        // bytes "1234" become 1234, and int.Parse throws FormatException on
                        // non-digit text.
                        case TLVMessageType.Pin:
                            {
                                byte[] d = null;
                                // 可変長データ。
                                if (messageLength > 0)
                                {
                                    d = _reader.ReadBytes(messageLength);
                                    if (type == TLVMessageType.Pin)
                                        msg.Messages.Add(new TLVMessage() { Type = TLVMessageType.Pin, Data = int.Parse(Encoding.ASCII.GetString(d)) });
                                }
                            }
                            break;
                        default:
                            throw new ParserException("Invalid TLV message type", ParseError.InvalidMsgType) { Data = { { "command", (byte)msg.Command } } };
                    }
                }
                // Other commands take no TLV data; it is ignored.
                else
                {
                    break;
                }
            }
        }

        // モバイル側からのデータをメモリストリームに書く。
        private void WriteMobileDataToStream(bool isCommSecured, Crypto crypto)
        {
            // This is taken by reference, so it must be copied into the stream before
            // ClearMobileData empties the GATT buffer.
            List<byte> writeData = _gatt.MTOH_DATA;
            // When the link is secured, the whole buffer is AES-decrypted first; any padding left
            // at the end is ignored by ParseRequest, which reads only as far as the length field
            // says.
            if (isCommSecured)
            {
                // 通信暗号化中
                writeData = new List<byte>(crypto.DecryptAES(writeData.ToArray()));
            }

            // メモリストリームに書く。
            _stream.Write(writeData.ToArray(), 0, writeData.Count);
            // Rewinds so that ParseRequest's reader starts at the command byte.
            _stream.Position = 0;

            // モバイルデータクリア
            ClearMobileData();
        }

        // レスポンスを作成する。
        public void CreateResponse(byte cmd, List<TLVMessage> messages, Action writeGattData, bool isCommSecured, Crypto crypto)
        {
            // メモリストリームを準備する。
            ClearStream();
            // TLVを取得して、一つにまとめる。
            List<byte> tlvData = new List<byte>();
            // Each message becomes a TLV whose 2-byte header is (type << 10) | length, written
            // big-endian by reversing BitConverter's bytes; message types not listed in the switch
            // are left out of the payload.
            foreach (TLVMessage msg in messages)
            {
                ushort bin;
                switch (msg.Type)
                {
                    // Status has a fixed length of 1 and takes its value from msg.Status rather
                    // than from Data.
                    case TLVMessageType.Status:
                        {
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | 1);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.Add((byte)msg.Status);
                        }
                        break;
                    // Counter is declared as 2 bytes, so Data must hold exactly two bytes for the
                    // header to match the value.
                    case TLVMessageType.Counter:
                        {
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | 2);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange((byte[])msg.Data);
                        }
                        break;
                    // Version, Location and Name are UTF-8 strings whose length is their encoded
                    // byte count; for example, "1.0" gives 3 bytes and the header (type << 10) |
                    // 3.
                    case TLVMessageType.Version:
                        {
                            byte[] value = Encoding.UTF8.GetBytes((string)msg.Data);
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    case TLVMessageType.Location:
                        {
                            byte[] value = Encoding.UTF8.GetBytes((string)msg.Data);
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    case TLVMessageType.Name:
                        {
                            byte[] value = Encoding.UTF8.GetBytes((string)msg.Data);
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    // Pubkey, Keyid, Random and Authid send Data as raw bytes, with the array
                    // length in the header.
                    case TLVMessageType.Pubkey:
                        {
                            byte[] value = (byte[])msg.Data;
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    case TLVMessageType.Keyid:
                        {
                            byte[] value = (byte[])msg.Data;
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    case TLVMessageType.Random:
                        {
                            byte[] value = (byte[])msg.Data;
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                    case TLVMessageType.Authid:
                        {
                            byte[] value = (byte[])msg.Data;
                            bin = (ushort)((ushort)msg.Type << 10);
                            bin = (ushort)(bin | value.Length);
                            tlvData.AddRange(BitConverter.GetBytes(bin).Reverse().ToArray());
                            tlvData.AddRange(value);
                        }
                        break;
                }
            }
            // Header: the command, a status fixed at 0, then the TLV length in BitConverter order,
            // which is the little-endian order that ParseRequest reads back.
            _writer.Write(cmd);
            byte status = 0;
            _writer.Write(status);
            byte[] tlvLength = BitConverter.GetBytes((ushort)tlvData.Count);
            _writer.Write(tlvLength);
            _writer.Write(tlvData.ToArray());
            // This snapshot is taken before the CRC is written, so the CRC covers the header and
            // TLVs only, which is what ParseRequest checks.
            byte[] headerAndValue = _stream.ToArray();
            // CRCを計算する。
            ushort crc = new CRC16().Calc(headerAndValue);
            // CRCを書く。
            _writer.Write(crc);
            // Heliosデータを書く。
            WriteHeliosData(isCommSecured, crypto);
            // データがあったら加工して書く。
            writeGattData?.Invoke();
        }

        /// <summary>
        /// Moves the finished frame into the GATT host-to-mobile buffers, padding it with random
        /// bytes to a multiple of 16 and AES-encrypting it when secured. It runs before
        /// writeGattData is invoked, so the callback already sees the new data.
        /// </summary>
        private void WriteHeliosData(bool isCommSecured, Crypto crypto)
        {
            byte[] commData = _stream.ToArray();
            if (isCommSecured)
            {
                // 暗号化処理
                int residue = commData.Length % 16;
                if (residue != 0)
                {
                    // 16の倍数になるように、ランダムバイトを追加する。
                    int fillSize = 0;

                    // Both branches give 16 minus the remainder; for example, a 22-byte frame has
                    // residue 6 and gets 10 random bytes to reach 32, and a 6-byte frame gets 10
                    // bytes to reach 16.
                    if (residue == commData.Length)
                        fillSize = 16 - commData.Length;
                    else
                        fillSize = 16 - residue;

                    byte[] randomBin = new byte[fillSize];
                    crypto.FillWithRandomBytes(randomBin);
                    List<byte> comm = new List<byte>(commData);
                    comm.AddRange(randomBin);
                    commData = comm.ToArray();
                }
                commData = crypto.EncryptAES(commData);
            }
            // Old host data is cleared first, so the new frame replaces the previous response
            // rather than being appended to it.
            ClearHeliosData();
            // Heliosデータを書く。
            _gatt.HTOM_DATA.AddRange(commData);
            // 先頭の16バイトを書く。
            byte[] commInd = commData.Length > 16 ? commData.Take(16).ToArray() : commData;
            // The indication buffer gets at most the first 16 bytes; a 32-byte frame puts all 32
            // bytes in the data buffer and bytes 0 to 15 here.
            _gatt.HTOM_IND.AddRange(commInd);
        }

        private void ClearHeliosData()
        {
            _gatt.ClearHeliosData();
        }

        private void ClearMobileData()
        {
            _gatt.ClearMobileData();
        }

        private void ClearStream()
        {
            // An empty stream is left as it is.
            if (_stream.Length > 0)
            {
                // バッファをクリア。
                byte[] buffer = _stream.GetBuffer();
                // GetBuffer returns the whole backing array, including capacity past Length, so
                // this zeroes every byte left over from earlier frames.
                Array.Clear(buffer, 0, buffer.Length);
                // その他もろもろ初期化。
                _stream.Position = 0;
                // Resetting the length lets the next write start at offset 0 with no stale tail
                // that ToArray or Length would still count.
                _stream.SetLength(0);
            }

        }
    }
}
