/*
 * Checks Release.Parse against small update-description texts: a full file with two file entries,
 * CRLF line endings with quoted values, text with only top-level path and sha512, and inputs
 * missing a version or file name. Each test parses one string and compares Version, FileName,
 * Sha512 and Size, or expects InvalidDataException.
 */
using System.IO;
using Xunit;

namespace CyraTia.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// The second files entry has a different hash and size from the first, so the asserts
        /// below show which entry the parser takes.
        /// </summary>
        const string Latest =
            "version: 2.4.1\n" +
            "files:\n" +
            "  - url: TelvaTor-Setup-2.4.1.exe\n" +
            "    sha512: AAAfirst==\n" +
            "    size: 73400320\n" +
            "  - url: TelvaTor-Setup-2.4.1-ia32.exe\n" +
            "    sha512: BBBsecond==\n" +
            "    size: 1000\n" +
            "path: TelvaTor-Setup-2.4.1.exe\n" +
            "sha512: AAAfirst==\n" +
            "releaseDate: '2026-11-30T10:15:00.000Z'\n";

        [Fact]
        public void ElectronBuilderFileGivesFirstEntry()
        {
            Release r = Release.Parse(Latest);
            Assert.Equal("2.4.1", r.Version);
            Assert.Equal("TelvaTor-Setup-2.4.1.exe", r.FileName);
            Assert.Equal("AAAfirst==", r.Sha512);
            Assert.Equal(73400320, r.Size);
        }

        [Fact]
        public void CrlfAndQuotedValues()
        {
            Release r = Release.Parse(
                "version: '3.0.0'\r\nfiles:\r\n  - url: \"Setup 3.0.0.exe\"\r\n    sha512: 'HASH=='\r\n    size: 42\r\n");
            Assert.Equal("3.0.0", r.Version);
            Assert.Equal("Setup 3.0.0.exe", r.FileName);
            Assert.Equal("HASH==", r.Sha512);
            Assert.Equal(42, r.Size);
        }

        [Fact]
        public void NoFilesSectionUsesTopLevelPath()
        {
            Release r = Release.Parse("version: 1.0.0\npath: Setup.exe\nsha512: TOP==\n");
            Assert.Equal("Setup.exe", r.FileName);
            Assert.Equal("TOP==", r.Sha512);
            // With no files section there is no size anywhere, and Size is expected to stay 0.
            Assert.Equal(0, r.Size);
        }

        /// <summary>
        /// The first case lacks version and the second lacks path.
        /// </summary>
        [Theory]
        [InlineData("path: Setup.exe\nsha512: TOP==\n")]
        [InlineData("version: 1.0.0\nsha512: TOP==\n")]
        public void MissingVersionOrFileThrows(string yml)
        {
            Assert.Throws<InvalidDataException>(() => Release.Parse(yml));
        }
    }
}
