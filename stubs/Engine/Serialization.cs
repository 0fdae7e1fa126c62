// Stand-in for the Xbox network: message encoding. A message travels as its code and sender
// followed by the fields that its class writes.
using System;
using System.Collections.Generic;
using System.IO;

using Engine.Online;

namespace Engine.Serialization
{
    internal static class CMessageCodec
    {
        private static readonly Dictionary<int, Func<CMessage>> sClasses = new Dictionary<int, Func<CMessage>>
        {
            { 300, () => new CLevelSetupMessage() },
            { 301, () => new CCharacterSetupMessage() },
            { 303, () => new CPositionMessage() },
            { 307, () => new CBotPositionMessage() },
            { 308, () => new CTriggerMessage() },
            { 309, () => new CPlayerDamageMessage() },
            { CScoresMessage.ScoresCode, () => new CScoresMessage() },
        };

        public static byte[] Encode(CMessage message)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(message.Code);
                writer.Write(message.SenderId);
                message.Write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static CMessage Decode(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                int code = reader.ReadInt32();
                Func<CMessage> create;
                CMessage message = sClasses.TryGetValue(code, out create) ? create() : new CMessage(code, true, true, false);
                message.SenderId = reader.ReadInt32();
                message.Read(reader);
                return message;
            }
        }
    }
}
