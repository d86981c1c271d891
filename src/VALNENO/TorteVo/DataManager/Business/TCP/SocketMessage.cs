// Part of the VALNENO device library (written for this project): one message on the device link.
// Frame, little-endian: type u16 | payload length u32 | payload | CRC16 u16 over type, length and
// payload (OpTracker2.Services.CRC16, initial value 0x005A). MessageData is the payload decoded as
// the device sends it for that type; other types give the raw payload.
using System;
using System.Buffers.Binary;
using System.IO;
using OpTracker2.Services;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.TorteVo.Core.Business.Navigation;
using VALNENO.TorteVo.Core.Enums.TES;

namespace VALNENO.TorteVo.DataManager.Business.TCP
{
    public class SocketMessage
    {
        private const int HeaderLength = 6;
        private static readonly CRC16 Crc = new CRC16();
        private object _messageData;

        public SocketMessage(TesMessageType type, byte[] payload)
        {
            TesMessageType = type;
            Payload = payload;
        }

        public TesMessageType TesMessageType { get; }

        public byte[] Payload { get; }

        public object MessageData => _messageData ?? (_messageData = Decode());

        public byte[] ToFrame()
        {
            var frame = new[] { TorteVoByteConverter.GetBytes((ushort)TesMessageType), TorteVoByteConverter.GetBytes((uint)Payload.Length), Payload, new byte[2] }.Combine();
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(frame.Length - 2), Crc.Compute_CRC(frame, 0, frame.Length - 2));
            return frame;
        }

        /// <summary>
        /// Reads one frame; null when its CRC does not match. Throws at the end of the stream.
        /// </summary>
        public static SocketMessage Read(Stream stream)
        {
            var header = new byte[HeaderLength];
            stream.ReadExactly(header);
            var frame = new byte[HeaderLength + header.ToUInt32(2) + 2];
            header.CopyTo(frame, 0);
            stream.ReadExactly(frame, HeaderLength, frame.Length - HeaderLength);
            int crcIndex = frame.Length - 2;
            if (Crc.Compute_CRC(frame, 0, crcIndex) != frame.ToUInt16(crcIndex))
            {
                return null;
            }
            return new SocketMessage((TesMessageType)header.ToUInt16(0), ByteArrayHelper.SubArray(frame, HeaderLength, crcIndex - HeaderLength));
        }

        private object Decode()
        {
            object data = TesMessageType switch
            {
                TesMessageType.GpsPositionRequest => new GpsPositionStateInfo(),
                TesMessageType.InformationDataRequest => new InformationData<KpiDataWifi>(),
                TesMessageType.StopCodeRequest => new StopCodeGetData(),
                TesMessageType.StopCodeListDataRequest or TesMessageType.ActivityCodeListDataRequest => new CodesList(),
                TesMessageType.LogInEvent => new AckSuccessData(),
                TesMessageType.WorkingInfoDataRequest => new WorkingInfoData(),
                _ => Payload
            };
            (data as IByteArraySerializer)?.FromByteArray(Payload);
            return data;
        }
    }
}
