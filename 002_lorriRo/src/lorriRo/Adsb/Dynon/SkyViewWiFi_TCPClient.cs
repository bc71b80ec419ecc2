/*
 * Runs one request/reply exchange over a new TCP connection. Transact connects, Write sends the
 * protobuf request with a 4-byte length prefix and then the payload in checksummed blocks, and
 * Read takes the reply in the same frame layout and rebuilds its payload. Every error is
 * swallowed, so a failed exchange shows up as a null reply and a null reply payload.
 */
using System;
using Solrator;
using Google.Protobuf;
using System.Net.Sockets;
using System.IO;
using System.Net;

namespace lorriRo.Adsb.Dynon
{
    public class SkyViewWiFi_TCPClient
    {
        /// <summary>
        /// Largest block Write sends; Read takes any block size up to the bytes still expected.
        /// </summary>
        private const int PB_DATA_BLOCK_LENGTH = 16384;

        /// <summary>
        /// Returns the parsed reply, or null if connecting, sending or receiving fails.
        /// reply_payload is filled only when the reply declares a payload and every block arrives
        /// intact.
        /// </summary>
        public PB_Data_TransactionReply Transact(string hostname, int port, PB_Data_TransactionRequest request, byte[] request_payload, out byte[] reply_payload)
        {
            BinaryReader reader = null;
            PB_Data_TransactionReply ret = null;
            
            reply_payload = null;
            try
            {
                // Each call opens its own connection, and it is disposed once the reply has been
                // read.
                using (var tcpClient = new TcpClient(hostname, port))
                {
                    using (var netStream = tcpClient.GetStream())
                    {
                        BinaryWriter writer = new BinaryWriter(netStream);

                        {
                            reader = new BinaryReader(netStream);

                            // Read blocks on the same stream until the reply frame arrives, so the
                            // whole request must go out first.
                            Write(request, request_payload, writer);
                            ret = Read(out reply_payload, reader);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Still null when any exception was caught above.
            return ret;
        }

        private void Write(PB_Data_TransactionRequest request, byte[] payload, BinaryWriter writer)
        {

            CodedOutputStream codedStream = null;
            byte[] request_bytes = null;
            using (var memoryStream = new MemoryStream())
            {
                codedStream = new Google.Protobuf.CodedOutputStream(memoryStream);

                request.WriteTo(codedStream);
                codedStream.Flush();
                memoryStream.Capacity = (int)codedStream.Position;
                memoryStream.Position = 0;
                // ToArray copies only the bytes the request wrote.
                request_bytes = memoryStream.ToArray();
            }

            // BinaryWriter writes little-endian, so after the swap a little-endian host sends the
            // length most significant byte first.
            writer.Write((UInt32)IPAddress.HostToNetworkOrder(request_bytes.Length));
            writer.Write(request_bytes);

            // The header's PayloadLength decides whether blocks follow, but the loop walks the
            // whole payload array.
            if (request.PayloadLength > 0)
            {
                int blockNum = 1;
                for (int totalBytesLeft = payload.Length; totalBytesLeft > 0; )
                {
                    CRC32 crc = new CRC32();
                    int startIndex = payload.Length - totalBytesLeft;
                    // For a 40000-byte payload this gives blocks of 16384, 16384 and 7232 bytes.
                    int bytesToSend = (totalBytesLeft > PB_DATA_BLOCK_LENGTH ? PB_DATA_BLOCK_LENGTH : totalBytesLeft);
                    // A fresh CRC32 per block means each checksum covers only that block's bytes.
                    crc.Update(payload, startIndex, bytesToSend);
                    int checksum = crc.Value;
                    // Each block is framed as its length, then its checksum, then its bytes, with
                    // the first two byte-swapped like the request length.
                    writer.Write((UInt32)IPAddress.HostToNetworkOrder(bytesToSend));
                    writer.Write((UInt32)IPAddress.HostToNetworkOrder(checksum));
                    writer.Write(payload, startIndex, bytesToSend);
                    ++blockNum;
                    totalBytesLeft -= bytesToSend;
                }
            }
        }

        /// <summary>
        /// Mirrors Write. It reads the length-prefixed reply message, then, if the reply's
        /// PayloadLength is positive, reads block frames until that many bytes are collected. Any
        /// bad length, short read or checksum mismatch throws, and Transact turns that into a null
        /// result.
        /// </summary>
        private PB_Data_TransactionReply Read(out byte[] reply_payload, BinaryReader reader)
        {
            int numBytesToRead;
            byte[] receivedBytes = null;
            PB_Data_TransactionReply returnValue = null;

            reply_payload = null;
            // Swaps the prefix back, matching the swap done when sending. A negative value can
            // only come from a corrupt or foreign stream.
            int replyLength = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (replyLength < 0)
            {
                throw new InvalidDataException("Invalid reply length");
            }

            receivedBytes = reader.ReadBytes(replyLength);
            // ReadBytes returns fewer bytes when the stream ends early, which means the connection
            // closed mid-message.
            if (receivedBytes.Length != replyLength)
            {
                throw new EndOfStreamException();
            }

            returnValue = PB_Data_TransactionReply.Parser.ParseFrom(receivedBytes);
            int payloadLength = returnValue.PayloadLength;
            int payloadBytesRead = 0, blockNum = 1;

            if (payloadLength > 0)
            {
                using (var payloadStream = new MemoryStream())
                {
                    while (payloadBytesRead < payloadLength)
                    {
                        numBytesToRead = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                        int crc = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                        // Keeps the total from overshooting. With payloadLength 20000 and a first
                        // block of 16384, only 1 to 3616 bytes are allowed next.
                        if (numBytesToRead <= 0 || numBytesToRead > payloadLength - payloadBytesRead)
                        {
                            throw new InvalidDataException("Invalid data block length");
                        }
                        byte[] block = reader.ReadBytes(numBytesToRead);
                        if (block.Length != numBytesToRead)
                        {
                            throw new EndOfStreamException();
                        }
                        CRC32 crcobj = new CRC32();
                        crcobj.Update(block, 0, numBytesToRead);
                        int crcval = crcobj.Value;
                        // Comparing as signed ints works because both sides came from the same
                        // Value property.
                        if (crcval != crc)
                        {
                            throw new InvalidDataException("Data block checksum mismatch");
                        }

                        payloadStream.Write(block, 0, numBytesToRead);
                        ++blockNum;
                        payloadBytesRead += numBytesToRead;
                    }
                    // Assigned only after all blocks pass, so a failed read leaves reply_payload
                    // null.
                    reply_payload = payloadStream.ToArray();
                }

            }
            return returnValue;
        }
    }
}
