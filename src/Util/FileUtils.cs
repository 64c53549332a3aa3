using FileAnalysisConnector.Exception;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace FileAnalysisConnector.Util
{
    public static class FileUtils
    {
        public static bool IsSupported(this string path, out string message)
        {
            // 25 × 1024 × 1024 bytes.
            const int twentyFiveMiB = 26214400;

            if (!path.IsValidFile()) {
                message = $"The file {path} does not exist or is a directory.";
                return false;    
            }

            using (var zipFileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // Read mode leaves the checked file as it is, so read access is enough.
                using (var archive = new ZipArchive(zipFileStream, ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count > 1)
                    {
                        message = "The zip archive contained more than one file.";
                        return false;
                    }

                    // Only an empty archive gives null.
                    var zipArchiveEntry = archive.Entries.SingleOrDefault();

                    if (zipArchiveEntry == null)
                    {
                        message = "The zip archive did not contain a file.";
                        return false;
                    }

                    if (zipArchiveEntry.Length > twentyFiveMiB) {
                        message = $"File size of {zipArchiveEntry.Length} is greater than allowed maximum {twentyFiveMiB} (25MiB).";
                        return false;
                    }

                    // Installer extensions are accepted without reading content; the comparison is
                    // case-sensitive, so ".MSI" goes through the PE check instead.
                    if (zipArchiveEntry.Name.HasSupportedExtension())
                    {
                        message = "";
                        return true;
                    }

                    // An entry opened in Read mode can't seek, so its content is read into memory
                    // first; its size was checked above.
                    using (var entryStream = new MemoryStream())
                    {
                        using (var zipEntryStream = zipArchiveEntry.Open())
                        {
                            zipEntryStream.CopyTo(entryStream);
                        }
                        if(!entryStream.IsValidPortableExecutable(out message)) {
                            return false;
                        }
                    }
                }
            }
            
            message = "";
            return true;
        }

        /// <summary>
        /// Disposes the stream through the BinaryReader; reading Length requires a seekable stream.
        /// </summary>
        public static bool IsValidPortableExecutable(this Stream fileStream, out string message)
        {
            var archMachineTypeLittleEndian = new HashSet<ushort>
                {0x014c, 0x8664}; // x86, AMD64
            var magicNumberLittleEndian =
                new HashSet<int>
                    {0x010B, 0x020B}; // IMAGE_NT_OPTIONAL_HDR32_MAGIC, IMAGE_NT_OPTIONAL_HDR64_MAGIC

            using (var reader = new BinaryReader(fileStream))
            {
                // 0x40 bytes covers the DOS header up to and including the four-byte pointer at
                // 0x3C.
                if (reader.BaseStream.Length < 0x40)
                {
                    message = "The file is too small to be a portable executable.";
                    return false; // not a valid PE because it is too small
                }

                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin); // get the 4 bytes that points to the address of the PE header
                var pePositionPointer =
                    (long)reader.ReadUInt32(); // read 4 bytes, since the 0x3C is storing a 4 byte field value that points to the PE header
                var machineTypePosition =
                    pePositionPointer + 4; // the archType field follows the 4 byte PE signature
                var characteristicsPosition =
                    machineTypePosition + 18; // the characteristics field is 18 bytes after the machine type
                var magicNumberPosition =
                    characteristicsPosition + 2; // move forward 2 bytes since the magic number is next in the header
                
                // Requires 69 bytes past the magic number; e.g. a pointer of 0x80 puts the magic
                // at 0x9A, so the file must be at least 0xDF bytes long.
                if (magicNumberPosition + 69 > fileStream.Length)
                {
                    message = "The file has invalid PE headers.";
                    return false; // it is not a PE file since there would not be enough space in the file to get the versionInfo
                }

                // check for DOS header signature ('MZ' or 0x5a4d)
                reader.BaseStream.Seek(0, SeekOrigin.Begin); // go to the beginning of the stream
                if (reader.ReadUInt16() != 0x5A4D)
                {
                    message = "The file is missing the DOS signature.";
                    return false; // 'MZ'
                }

                // check for PE header signature ('PE\0\0' or 0x00004550)
                reader.BaseStream.Seek(pePositionPointer, SeekOrigin.Begin); // go to the PE header position
                if (reader.ReadUInt32() != 0x00004550)
                {
                    message = "The file is missing the PE signature.";
                    return false; // 'PE\0\0'
                }

                reader.BaseStream.Seek(machineTypePosition, SeekOrigin.Begin); // go the position with the archType field
                var archMachineType = reader.ReadUInt16();
                if (!archMachineTypeLittleEndian.Contains(archMachineType)) // check the type, this only supports x86 and x64
                {
                    message = "The file contains an unsupported architecture.";
                    return false; // arch type is not x86 or 64; so not supported   
                }

                reader.BaseStream.Seek(characteristicsPosition,
                    SeekOrigin.Begin); // this moves the stream position to the characteristics field
                var characteristics = reader.ReadUInt16();
                if (0b10 !=
                    (characteristics & 0b10)) // this checks if the executable image flag (2nd bit) is set
                {
                    message = "The file is missing the executable flag.";
                    return false;
                }

                // 0x2000 is the DLL flag in the characteristics field; images with it set are
                // rejected even when executable.
                if (0b0010_0000_0000_0000 == (characteristics & 0b0010_0000_0000_0000))
                {
                    message = "The file is a DLL.";
                    return false; // the IMAGE_FILE_DLL bit being set indicates it is a DLL
                }

                reader.BaseStream.Seek(magicNumberPosition, SeekOrigin.Begin); // get to the magic number
                var potentialMagicNumber = reader.ReadUInt16();
                if (!magicNumberLittleEndian.Contains(potentialMagicNumber))
                {
                    message = "The file contains an unsupported magic number.";
                    return false; // the value should match now; and is a PE.
                }
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Only these three extensions, in lower case, bypass content inspection.
        /// </summary>
        public static bool HasSupportedExtension(this string fileName)
        {
            return new HashSet<string>
            {
                ".msi",
                ".msu",
                ".msp"
            }.Contains(Path.GetExtension(fileName));
        }
    }
}
