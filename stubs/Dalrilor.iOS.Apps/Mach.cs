// Stand-in for the Dalrilor Mach-O library: reads the CPU type of a thin or fat Mach-O and the
// entitlements blob of its code signature.
using System;
using System.Buffers.Binary;
using System.IO;
using Dalrilor.Common.Licensing;
using Dalrilor.Primitives;

namespace Dalrilor.iOS.Mach
{
    /// <summary>
    /// One Mach-O image (a thin file, or one slice of a fat file).
    /// </summary>
    public class MachObject
    {
        private const uint LoadCommandCodeSignature = 0x1d;
        private const uint SuperBlobMagic = 0xfade0cc0;
        private const uint EntitlementsBlobMagic = 0xfade7171;

        private readonly byte[] data;
        private readonly int offset;

        /// <summary>
        /// Reads the image that starts at <paramref name="offset"/> of the file's bytes.
        /// </summary>
        public MachObject(byte[] data, int offset)
        {
            this.data = data;
            this.offset = offset;
            uint magic = this.ReadUInt32(0, false);
            if (magic != 0xfeedface && magic != 0xfeedfacf)
            {
                throw new InvalidDataException("The file is not a little-endian Mach-O image.");
            }

            this.Is64Bit = magic == 0xfeedfacf;
            this.CpuType = ToCpuType(this.ReadUInt32(4, false), this.ReadUInt32(8, false));
        }

        public CpuType CpuType { get; }

        public bool Is64Bit { get; }

        /// <summary>
        /// Returns the entitlements property list of the code signature, or an empty array when the
        /// image is not signed or its signature holds none.
        /// </summary>
        public byte[] GetEntitlements(LicenseInformation license)
        {
            uint count = this.ReadUInt32(16, false);
            int position = this.Is64Bit ? 32 : 28;
            for (uint i = 0; i < count; i++)
            {
                uint command = this.ReadUInt32(position, false);
                if (command == LoadCommandCodeSignature)
                {
                    int signature = (int)this.ReadUInt32(position + 8, false);
                    if (this.ReadUInt32(signature, true) != SuperBlobMagic)
                    {
                        throw new InvalidDataException("The code signature is not a super blob.");
                    }

                    uint blobs = this.ReadUInt32(signature + 8, true);
                    for (uint b = 0; b < blobs; b++)
                    {
                        int blob = signature + (int)this.ReadUInt32(signature + 12 + (8 * (int)b) + 4, true);
                        if (this.ReadUInt32(blob, true) == EntitlementsBlobMagic)
                        {
                            return this.data.AsSpan(this.offset + blob + 8, (int)this.ReadUInt32(blob + 4, true) - 8).ToArray();
                        }
                    }

                    break;
                }

                position += (int)this.ReadUInt32(position + 4, false);
            }

            return Array.Empty<byte>();
        }

        internal static CpuType ToCpuType(uint type, uint subtype)
        {
            subtype &= 0x00ffffff;
            switch (type)
            {
                case 12:
                    return subtype == 11 ? CpuType.ARMv7s : CpuType.ARMv7;
                case 0x0100000c:
                    return subtype == 2 ? CpuType.ARM64e : CpuType.ARM64;
                case 7:
                    return CpuType.X86;
                case 0x01000007:
                    return CpuType.X86_64;
                default:
                    return CpuType.Invalid;
            }
        }

        private uint ReadUInt32(int position, bool bigEndian)
        {
            ReadOnlySpan<byte> span = this.data.AsSpan(this.offset + position, 4);
            return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
        }
    }

    public static class MachFatObject
    {
        private const uint FatMagic = 0xcafebabe;

        /// <summary>
        /// Calls <paramref name="action"/> with the first image of a fat file, or with the image of
        /// a thin one.
        /// </summary>
        public static void ApplyOnFirstMach(Stream stream, Action<CpuType, MachObject> action)
        {
            byte[] data = ReadAll(stream);
            MachObject mach = new MachObject(data, IsFat(data) ? (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16)) : 0);
            action(mach.CpuType, mach);
        }

        /// <summary>
        /// Returns every CPU type of a thin or fat file, as a bit set.
        /// </summary>
        public static CpuType GetCpuTypes(Stream stream)
        {
            byte[] data = ReadAll(stream);
            if (!IsFat(data))
            {
                return new MachObject(data, 0).CpuType;
            }

            CpuType result = CpuType.Invalid;
            uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
            for (int i = 0; i < count; i++)
            {
                result |= MachObject.ToCpuType(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8 + (20 * i))), BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12 + (20 * i))));
            }

            return result;
        }

        private static bool IsFat(byte[] data) => data.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(data) == FatMagic;

        private static byte[] ReadAll(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
