/*
 * Checks RAR4 and RAR5 volume structure by walking block headers: each header is read and
 * CRC-checked with Crc32, then its data area is skipped unread. Validate checks that the main
 * header comes first, that volume numbers and the multivolume and next-volume flags fit the
 * volume's place in a set of count, and that only zero bytes follow the end block. IsFirstVolume
 * reads only the main header and turns format errors into false.
 */
using System;
using System.IO;
using System.Threading;

namespace AlnoTec {

/// <summary>Checks RAR4 and RAR5 volume headers without extracting any archive content.</summary>
internal static class RarVolume {
  /// <summary>Reports whether the main header marks the file as a multivolume archive; invalid headers give false.</summary>
  internal static bool IsFirstVolume(string path) {
    // Errors from opening the file propagate; only format errors become false. With index 0 and
    // count 1, a RAR5 volume carrying a nonzero volume number fails the check and also gives
    // false.
    using (FileStream file = File.OpenRead(path)) {
      try {
        bool volume;
        if (IsRar5(file))
          Block5(file, true, 0, 1, out volume);
        else
          Block4(file, true, 0, 1, out volume);
        return volume;
      } catch (InvalidDataException) {
        return false;
      }
    }
  }

  private static bool IsRar5(Stream file) {
    byte[] signature = Read(file, 7);
    if (signature[0] != 'R' || signature[1] != 'a' || signature[2] != 'r' || signature[3] != '!' || signature[4] != 0x1a || signature[5] != 7)
      throw Invalid("signature");
    bool rar5 = signature[6] == 1;
    // A RAR5 signature has an eighth byte that must be zero; a RAR4 signature ends with 0 in its
    // seventh byte.
    if (rar5 ? file.ReadByte() != 0 : signature[6] != 0)
      throw Invalid("signature");
    return rar5;
  }

  /// <summary>Checks block boundaries, header checksums, volume numbers and the following-volume flag; returns the end offset of the archive data.</summary>
  public static long Validate(string path, int index, int count, CancellationToken token, bool ordinaryFileAllowed = false) {
    using (FileStream file = File.OpenRead(path)) {
      bool isRar5 = IsRar5(file);
      // The block cap bounds the walk on files that never reach an end block.
      for (int blocks = 0; blocks < 100000; blocks++) {
        token.ThrowIfCancellationRequested();
        bool volume;
        bool end = isRar5 ? Block5(file, blocks == 0, index, count, out volume) : Block4(file, blocks == 0, index, count, out volume);
        // With ordinaryFileAllowed, an archive whose main header is not marked as a volume is
        // accepted whole.
        if (blocks == 0 && ordinaryFileAllowed && !volume)
          return file.Length;
        if (!end)
          continue;
        long endOffset = file.Position;
        byte[] bytes = new byte[8192];
        int read;
        while ((read = file.Read(bytes, 0, bytes.Length)) != 0) {
          token.ThrowIfCancellationRequested();
          for (int i = 0; i < read; i++)
            if (bytes[i] != 0) throw Invalid("trailing data");
        }
        return endOffset;
      }
      throw Invalid("block count");
    }
  }

  private static InvalidDataException Invalid(string field) {
    return new InvalidDataException("The RAR volume has an invalid " + field + ".");
  }

  private static void CheckNext(bool next, int index, int count) {
    // The next-volume flag must be set exactly when more volumes follow. Example: index 1 of count
    // 3 needs it set; index 2 of 3 needs it clear.
    if (next != index + 1 < count) throw new InvalidDataException("The RAR volume sequence is incomplete or contains an unexpected following volume.");
  }

  private static byte[] Read(Stream input, int length) {
    byte[] result = new byte[length];
    Fill(input, result, 0, length);
    return result;
  }

  private static void Fill(Stream input, byte[] data, int start, int length) {
    while (length > 0) {
      int read = input.Read(data, start, length);
      if (read == 0) throw Invalid("or truncated block header");
      start += read;
      length -= read;
    }
  }

  private static void SkipData(Stream stream, long size) {
    if (size < 0 || size > stream.Length - stream.Position)
      throw Invalid("packed data length");
    stream.Position += size;
  }

  /// <summary>
  /// RAR4 header: 2-byte CRC, type, 2-byte flags, 2-byte header size, then the rest. The CRC covers
  /// everything from the type byte and is the low 16 bits of CRC-32. Returns true for the end block
  /// 0x7b; other blocks have their data area skipped.
  /// </summary>
  private static bool Block4(Stream file, bool first, int index, int count, out bool volume) {
    byte[] fixedHeader = Read(file, 7);
    int type = fixedHeader[2];
    int flags = BitConverter.ToUInt16(fixedHeader, 3);
    int size = BitConverter.ToUInt16(fixedHeader, 5);
    volume = first && (flags & 1) != 0;
    if (size < 7 || type < 0x73 || type > 0x7b || first != (type == 0x73)) throw Invalid("RAR4 header");
    byte[] crcData = new byte[size - 2];
    Buffer.BlockCopy(fixedHeader, 2, crcData, 0, 5);
    Fill(file, crcData, 5, size - 7);
    if ((ushort)~Crc32.Update(uint.MaxValue, crcData, crcData.Length) != BitConverter.ToUInt16(fixedHeader, 0)) throw Invalid("RAR4 header checksum");
    if (first && count > 1 && (flags & 1) == 0) throw Invalid("RAR4 multivolume flag");
    if (type == 0x7b) {
      CheckNext((flags & 1) != 0, index, count);
      if ((flags & 8) != 0) {
        // The volume number follows the type, flags and size fields at offset 5, moved 4 bytes
        // further when flag 2 adds a 4-byte field first.
        int offset = 5 + ((flags & 2) != 0 ? 4 : 0);
        if (crcData.Length < offset + 2 || BitConverter.ToUInt16(crcData, offset) != index)
          throw Invalid("RAR4 volume number");
      }
      return true;
    }
    if ((type == 0x74 || type == 0x7a || (flags & 0x8000) != 0) && crcData.Length < 9)
      throw Invalid("RAR4 data length");
    // Types 0x74 and 0x7a, and any block with flag 0x8000, carry a 32-bit data size; flag 0x100
    // adds the high 32 bits. Example: low 0x10 with high 1 gives 0x100000010 bytes to skip.
    long dataSize = type == 0x74 || type == 0x7a || (flags & 0x8000) != 0 ? BitConverter.ToUInt32(crcData, 5) : 0;
    if (type == 0x74 || type == 0x7a)
      if ((flags & 0x100) != 0) {
        if (crcData.Length < 34) throw Invalid("RAR4 extended data length");
        dataSize |= (long)BitConverter.ToUInt32(crcData, 30) << 32;
      }
    SkipData(file, dataSize);
    return false;
  }

  /// <summary>
  /// Reads 7 bits per byte, low bits first, while the top bit is set. Example: 0x85 0x01 gives 5 +
  /// (1 &lt;&lt; 7) = 133. More than nine bytes, or running past end, is an error.
  /// </summary>
  private static long Vint(byte[] bytes, ref int offset, int end) {
    long value = 0;
    for (int shift = 0; shift < 63 && offset < end; shift += 7) {
      byte item = bytes[offset++];
      value |= (long)(item & 0x7f) << shift;
      if ((item & 0x80) == 0) return value;
    }
    throw Invalid("RAR5 integer");
  }

  /// <summary>
  /// RAR5 header: 4-byte CRC-32, a header size of at most three variable-length bytes, then type
  /// and flags; the CRC covers the size bytes and the header. Type 1 must come first and only
  /// first, type 4 means encrypted headers, and type 5 ends the archive.
  /// </summary>
  private static bool Block5(Stream file, bool first, int index, int count, out bool volume) {
    volume = false;
    uint headerCrc = BitConverter.ToUInt32(Read(file, 4), 0);
    byte[] lengthBytes = new byte[3];
    int lengthCount = 0, current;
    do {
      if (lengthCount == lengthBytes.Length || (current = file.ReadByte()) < 0) throw Invalid("RAR5 header length");
      lengthBytes[lengthCount++] = (byte)current;
    } while ((current & 0x80) != 0);
    int lengthOffset = 0;
    int headerLength = (int)Vint(lengthBytes, ref lengthOffset, lengthCount);
    byte[] crcData = new byte[lengthCount + headerLength];
    Buffer.BlockCopy(lengthBytes, 0, crcData, 0, lengthCount);
    Fill(file, crcData, lengthCount, headerLength);
    if (~Crc32.Update(uint.MaxValue, crcData, crcData.Length) != headerCrc) throw Invalid("RAR5 header checksum");
    int offset = lengthOffset;
    long type = Vint(crcData, ref offset, crcData.Length), flags = Vint(crcData, ref offset, crcData.Length);
    if (type == 4)
      throw new InvalidDataException("The RAR headers are encrypted and require a password.");
    if (first != (type == 1)) throw Invalid("RAR5 main header");
    // Flag 1 adds an extra area at the end of the header and flag 2 a data area after it; fields
    // are parsed only up to where the extra area starts.
    long extraSize = (flags & 1) == 0 ? 0 : Vint(crcData, ref offset, crcData.Length);
    long dataSize = (flags & 2) == 0 ? 0 : Vint(crcData, ref offset, crcData.Length);
    if (extraSize > crcData.Length - offset) throw Invalid("RAR5 extra area");
    int end = crcData.Length - (int)extraSize;
    if (first) {
      long archiveFlags = Vint(crcData, ref offset, end);
      volume = (archiveFlags & 1) != 0;
      if (count > 1 && (archiveFlags & 1) == 0) throw Invalid("RAR5 multivolume flag");
      // A volume without a number field counts as number 0, which must equal index.
      long archiveNumber = (archiveFlags & 2) == 0 ? 0 : Vint(crcData, ref offset, end);
      if (archiveNumber != index) throw Invalid("RAR5 volume number");
    }
    if (type == 5) {
      if (dataSize != 0) throw Invalid("RAR5 end block length");
      CheckNext((Vint(crcData, ref offset, end) & 1) != 0, index, count);
      return true;
    }
    SkipData(file, dataSize);
    return false;
  }
}
}
