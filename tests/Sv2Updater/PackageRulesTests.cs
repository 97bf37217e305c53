/*
 * Unit tests for MatroxSv2FirmwareComponents. Each test writes an unsigned package with
 * Sv2Bench.WritePackage into a fresh temp folder and adds a placeholder .sig file by hand. The
 * tests cover reading a package folder, checking component files against size, MD5 and SHA256,
 * matching versions by update condition, and listing the files to copy to a device along with
 * their total size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Matrox;
using Xunit;

namespace Tests.Sv2Updater
{
    public class PackageRulesTests
    {
        private static string NewFolder()
        {
            // The trailing slash lets the tests build paths by plain concatenation, as in folder +
            // "fw.bin".
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"))).FullName + "/";
        }

        /// <summary>
        /// Only the condition and the version list are set, which is all that VersionMatch is given
        /// here.
        /// </summary>
        private static MatroxSv2FirmwareComponents.FirmwareComponent Component(MatroxSv2FirmwareComponents.UpdateToCondition condition, params string[] versions)
        {
            return new MatroxSv2FirmwareComponents.FirmwareComponent { RequiresUpdateCondition = condition, VersionList = versions.ToList() };
        }

        [Fact]
        public void ReadContentsFileReadsSignedPackagesWithOemOverrides()
        {
            string folder = NewFolder();
            // Skipping signing avoids the signing script, and the .sig file written next is enough
            // for the reader.
            string package = Sv2Bench.WritePackage(folder, "3.0.1", false);
            File.WriteAllText(package + ".sig", "not checked here");
            // This .xml has no .sig, and the .xml2 file below has the package's base name, yet
            // Assert.Single expects only the signed sv2-3.0.1.xml to be read.
            File.WriteAllText(Path.Combine(folder, "unsigned.xml"), "<Package><ProductIdentifier>X</ProductIdentifier></Package>");
            // The .oem file's Manufacturer and Model are expected to show up on the contents read
            // below.
            File.WriteAllText(package + ".oem", "<Oem><Manufacturer>Brand</Manufacturer><Model>Box</Model></Oem>");
            File.WriteAllText(package.Replace(".xml", ".xml2"), string.Empty);

            List<MatroxSv2FirmwareComponents.UpdatePackageContents> packages = new MatroxSv2FirmwareComponents().ReadContentsFile(folder);

            MatroxSv2FirmwareComponents.UpdatePackageContents contents = Assert.Single(packages);
            Assert.Equal("sv2-3.0.1.xml", contents.FileName);
            Assert.Equal("3.0.1", contents.Version);
            Assert.Equal(new[] { "SV2TX", "SV2RX" }, contents.ProductIdentifierList);
            Assert.Equal(3, contents.MaximumHardwareVersion);
            // Both the Firmware and the Run element become components, in document order.
            Assert.Equal(new[] { "FIRMWARE", "EDID" }, contents.FirmwareComponentList.Select(c => c.Name));
            Assert.Equal(MatroxSv2FirmwareComponents.Importance.Primary, contents.FirmwareComponentList[0].ComponentImportance);
            Assert.Equal("Tools.tar.gz", contents.SupportFileList.Single().Name);
            Assert.Equal("Brand", contents.Manufacturer);
            Assert.Equal(new[] { "Box" }, contents.ModelList);
            // This value is not in the written XML, so the reader supplies it.
            Assert.Equal("mono-upnp-sv2", contents.UpnpIdentifier);
            // The contents hold a file lock, which the test releases when it is done.
            contents.FileLock.Dispose();
        }

        [Fact]
        public void ValidateComponentsReportsSizeAndHashMismatches()
        {
            string folder = NewFolder();
            Sv2Bench.WritePackage(folder, "3.0.2", false);
            File.WriteAllText(folder + "sv2-3.0.2.xml.sig", string.Empty);
            MatroxSv2FirmwareComponents reader = new MatroxSv2FirmwareComponents();
            MatroxSv2FirmwareComponents.UpdatePackageContents contents = reader.ReadContentsFile(folder).Single();
            List<string> messages = new List<string>();

            // The intact files pass, and the messages asserted below show that this call reports
            // nothing through the callback.
            Assert.True(reader.ValidateComponents(folder, contents, (percent, message) => messages.Add(message)));

            // Validated components are remembered by file name, so the spoiled copies get names of their own.
            contents = reader.ReadContentsFile(folder).Single();
            // Clearing the support files leaves only the components to check.
            contents.SupportFileList.Clear();
            contents.FirmwareComponentList[0].UpdateFileName = "spoiled-fw.bin";
            // 4000 zero bytes have the same length as the written fw.bin, so the size check passes
            // and only the MD5 fails.
            File.WriteAllBytes(folder + "spoiled-fw.bin", new byte[4000]);
            Assert.False(reader.ValidateComponents(folder, contents, (percent, message) => messages.Add(percent + " " + message)));
            contents.FirmwareComponentList.RemoveAt(0);
            // With the firmware removed, EDID is at index 0.
            contents.FirmwareComponentList[0].UpdateFileName = "spoiled-edid.bin";
            // This text is 20 characters and "edid 3.0.2" is 10, so validation stops at the size
            // check.
            File.WriteAllText(folder + "spoiled-edid.bin", "longer than the EDID");
            Assert.False(reader.ValidateComponents(folder, contents, (percent, message) => messages.Add(percent + " " + message)));

            MatroxSv2FirmwareComponents.FirmwareComponent edid = contents.FirmwareComponentList[0];
            edid.UpdateFileName = "sha256-only.bin";
            edid.UpdateFileMD5 = null;
            edid.UpdateFileSha256 = new string('0', 64);
            // The file is exactly edid.Size zero bytes and has no MD5 set, so only the SHA256
            // comparison can fail.
            File.WriteAllBytes(folder + "sha256-only.bin", new byte[edid.Size]);
            Assert.False(reader.ValidateComponents(folder, contents, (percent, message) => messages.Add(percent + " " + message)));

            // A failure is reported with percent -1. messages[0..2] line up with the three failing
            // calls, so each failing call adds exactly one message.
            Assert.StartsWith("-1 MD5 sum does not match for file: spoiled-fw.bin", messages[0]);
            Assert.StartsWith("-1 Size does not match for file: spoiled-edid.bin", messages[1]);
            Assert.StartsWith("-1 SHA256 sum does not match for file: sha256-only.bin", messages[2]);

            edid.UpdateFileName = "held.bin";
            File.WriteAllBytes(folder + "held.bin", new byte[edid.Size]);
            // With the file opened using FileShare.None, validation is expected to throw an
            // IOException rather than return false.
            using (File.Open(folder + "held.bin", FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.ThrowsAny<IOException>(() => reader.ValidateComponents(folder, contents, null));
            }
            // Once the handle is released, validation must finish within 5 seconds; its result is
            // not checked.
            Assert.True(Task.Run(() => reader.ValidateComponents(folder, contents, null)).Wait(5000));
        }

        [Fact]
        public void VersionMatchFollowsEachCondition()
        {
            // Equals matches any listed version, so "2.0" matches the list {"1.0", "2.0"}.
            Assert.True(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.Equals, "1.0", "2.0"), "2.0"));
            Assert.False(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.Equals, "2.0"), "2.0.1"));
            Assert.True(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual, "2.0"), "1.9"));
            Assert.False(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual, "2.0"), "2.0"));
            // Versions are compared part by part as numbers: 2.10 is at least 2.4.1 because 10 >
            // 4, though the strings compare the other way.
            Assert.True(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.EqualOrGreaterVersion, "2.4.1"), "2.10"));
            // A missing trailing part counts as zero, so 2.4.0 equals 2.4.
            Assert.True(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.EqualOrGreaterVersion, "2.4"), "2.4.0"));
            Assert.False(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.EqualOrGreaterVersion, "2.4.1"), "2.4"));
            // A blank version matches nothing.
            Assert.False(MatroxSv2FirmwareComponents.VersionMatch(Component(MatroxSv2FirmwareComponents.UpdateToCondition.Equals, "2.0"), " "));
        }

        [Fact]
        public void RequiredFilesFollowTheComponentsToUpdate()
        {
            string folder = NewFolder();
            Sv2Bench.WritePackage(folder, "3.0.4", false);
            File.WriteAllText(folder + "sv2-3.0.4.xml.sig", string.Empty);
            MatroxSv2FirmwareComponents.UpdatePackageContents contents = new MatroxSv2FirmwareComponents().ReadContentsFile(folder).Single();
            // Removes EDID (index 1), leaving only the primary firmware.
            contents.FirmwareComponentList.RemoveAt(1);
            long size;

            // Order: package XML, its .sig, the support files, then the component files. The true
            // flag adds edid.bin even though EDID was removed from the list.
            Assert.Equal(new[] { "sv2-3.0.4.xml", "sv2-3.0.4.xml.sig", "Tools.tar.gz", "fw.bin" }, MatroxSv2FirmwareComponents.GetRequiredFilesList(contents, folder, false, out size));
            Assert.Equal(new[] { "sv2-3.0.4.xml", "sv2-3.0.4.xml.sig", "Tools.tar.gz", "fw.bin", "edid.bin" }, MatroxSv2FirmwareComponents.GetRequiredFilesList(contents, folder, true, out size));
            // size comes from the last call only. It counts Tools.tar.gz, the 4000-byte fw.bin and
            // edid.bin, but not the XML or the .sig.
            Assert.Equal(new FileInfo(folder + "Tools.tar.gz").Length + 4000 + new FileInfo(folder + "edid.bin").Length, size);

            contents.SupportFileList.Clear();
            // With no support files, LocalUpdater.exe appears in the list instead.
            Assert.Contains("LocalUpdater.exe", MatroxSv2FirmwareComponents.GetRequiredFilesList(contents, folder, false, out size));
        }
    }
}
