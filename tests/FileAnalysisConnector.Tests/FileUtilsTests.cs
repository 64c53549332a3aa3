/*
 * Tests the IsSupported extension on a zip path. It builds minimal PE images byte by byte, zips
 * each as a single entry, and checks the returned flag and message for each header fault, for an
 * installer entry, and for an empty or two-entry archive. It also checks that a file already open
 * for shared reading is read and left unchanged. xUnit makes a new instance for each test, so each
 * test gets its own random temp folder, which Dispose deletes with everything in it.
 */
using FileAnalysisConnector.Util;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace FileAnalysisConnector.Tests
{
    public class FileUtilsTests : IDisposable
    {
        private readonly string folder = TempFolder();

        public void Dispose() => Directory.Delete(folder, true);

        internal static string TempFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// A minimal PE image: DOS signature, header pointer at 0x3C, PE signature, machine,
        /// characteristics and optional-header magic; by default a 32-bit executable.
        /// </summary>
        internal static byte[] Executable(ushort machine = 0x014c, ushort characteristics = 0x0102, bool dosSignature = true)
        {
            // The image is 0x200 zero bytes, so every field written below, the last ending at
            // 0x9A, fits inside it.
            var image = new byte[0x200];
            if (dosSignature) Encoding.ASCII.GetBytes("MZ").CopyTo(image, 0);
            // The 4-byte value 0x80 at 0x3C points to the PE signature. From there the machine
            // field sits at 0x84, the characteristics field 18 bytes further at 0x96, and the
            // optional header, whose magic 0x010B marks PE32, starts at 0x98.
            BitConverter.GetBytes(0x80).CopyTo(image, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(image, 0x80);
            BitConverter.GetBytes(machine).CopyTo(image, 0x84);
            BitConverter.GetBytes(characteristics).CopyTo(image, 0x96);
            BitConverter.GetBytes((ushort)0x010B).CopyTo(image, 0x98);
            return image;
        }

        /// <summary>
        /// Writes a zip holding one entry, or none when entryName is null, and returns its path.
        /// </summary>
        internal static string Zip(string folder, string entryName, byte[] content)
        {
            var path = Path.Combine(folder, Path.GetRandomFileName() + ".zip");
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // Returning inside the using still disposes the archive, so an empty but
                // well-formed zip is written.
                if (entryName == null) return path;
                using (var entry = archive.CreateEntry(entryName).Open())
                {
                    entry.Write(content, 0, content.Length);
                }
            }
            return path;
        }

        [Theory]
        [InlineData(0x014c, 0x0102, true, 0x200, "")]
        [InlineData(0x014c, 0x2102, true, 0x200, "The file is a DLL.")]
        [InlineData(0x01c0, 0x0102, true, 0x200, "The file contains an unsupported architecture.")]
        [InlineData(0x014c, 0x0102, false, 0x200, "The file is missing the DOS signature.")]
        [InlineData(0x014c, 0x0102, true, 0x3F, "The file is too small to be a portable executable.")]
        public void IsSupported_ChecksThePortableExecutableHeaders(int machine, int characteristics, bool dosSignature,
            int length, string expected)
        {
            // Take cuts the image short. With 0x3F, only 63 bytes remain, one short of the 64
            // needed to hold the whole header pointer at 0x3C to 0x3F, which is the "too small"
            // case.
            var image = Executable((ushort)machine, (ushort)characteristics, dosSignature).Take(length).ToArray();
            var path = Zip(folder, "sample.exe", image);

            // An empty expected message stands for a supported file, which must also give back an
            // empty message.
            Assert.Equal(expected == "", path.IsSupported(out var message));
            Assert.Equal(expected, message);
        }

        [Fact]
        public void IsSupported_TakesInstallersUnreadAndRefusesAnEmptyArchive()
        {
            // An .msi entry holding plain text is accepted, so installers are passed without their
            // content being read as a PE image.
            Assert.True(Zip(folder, "setup.msi", Encoding.ASCII.GetBytes("not an executable")).IsSupported(out var message));
            Assert.Equal("", message);

            // With a null entry name, Zip writes an archive with no entries.
            Assert.False(Zip(folder, null, null).IsSupported(out message));
            Assert.Equal("The zip archive did not contain a file.", message);
        }

        [Fact]
        public void IsSupported_ReadsASharedArchiveUnchangedAndRefusesASecondEntry()
        {
            var path = Zip(folder, "sample.exe", Executable());
            var before = File.ReadAllBytes(path);
            // The held handle allows only other readers. IsSupported can succeed only by opening
            // the file without write access, and the byte comparison then shows it changed
            // nothing.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(path.IsSupported(out _));
            }
            Assert.Equal(before, File.ReadAllBytes(path));

            using (var archive = new ZipArchive(File.Open(path, FileMode.Open), ZipArchiveMode.Update))
            {
                // A directory entry is enough to count as a second entry.
                archive.CreateEntry("sample/");
            }
            Assert.False(path.IsSupported(out var message));
            Assert.Equal("The zip archive contained more than one file.", message);
        }
    }
}
