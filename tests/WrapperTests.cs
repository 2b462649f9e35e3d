/*
 * Checks that Wrapper.GetVSSFile maps a path into a shadow copy of its volume, that Finalize
 * releases copies, and that reports reach Trace. CopyOf keeps only the copy's device prefix, so a
 * test can compare which copy two results landed in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BackupAgent.VSS;
using Xunit;

namespace Tests
{
    [Collection("VSS")]
    public class WrapperTests
    {
        /// <summary>
        /// Both files lie under the output folder, so they share a volume.
        /// </summary>
        private static readonly string file = typeof(WrapperTests).Assembly.Location;
        private static readonly string sameVolumeFile = Path.Combine(AppContext.BaseDirectory, "Stubs.dll");

        /// <summary>
        /// Regex.Match gives an empty Value when nothing matches. For example, ShadowCopy3 followed
        /// by a path gives the prefix up to and including 3.
        /// </summary>
        private static string CopyOf(string vssFile)
        {
            return Regex.Match(vssFile, @"^\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+").Value;
        }

        [Fact]
        public void GetVSSFileGivesThePathInsideOneCopyPerVolume()
        {
            Wrapper wrapper = new Wrapper();
            string vssFile = wrapper.GetVSSFile(file);
            string copy = CopyOf(vssFile);
            Assert.NotEqual("", copy);
            // The path after its root is appended to the copy's prefix. For example, C:\bin\t.dll
            // becomes the copy's prefix followed by \bin\t.dll.
            Assert.Equal(Path.Combine(copy, file.Substring(Path.GetPathRoot(file).Length)), vssFile);
            Assert.Equal(copy, CopyOf(wrapper.GetVSSFile(sameVolumeFile)));
            wrapper.Finalize();
        }

        [Fact]
        public void FinalizeOfAFileForgetsItsVolumesCopy()
        {
            Wrapper wrapper = new Wrapper();
            // Finalize of a file whose volume has no copy yet still gives 0.
            Assert.Equal(0, wrapper.Finalize(file));
            string copy = CopyOf(wrapper.GetVSSFile(file));
            Assert.Equal(0, wrapper.Finalize(file));
            // After Finalize(file), a new copy with a new number is made.
            Assert.NotEqual(copy, CopyOf(wrapper.GetVSSFile(file)));
            wrapper.Finalize();
        }

        [Fact]
        public void FinalizeReleasesEveryCopy()
        {
            Wrapper wrapper = new Wrapper();
            string copy = CopyOf(wrapper.GetVSSFile(file));
            Assert.Equal(0, wrapper.Finalize());
            Assert.NotEqual(copy, CopyOf(wrapper.GetVSSFile(file)));
            wrapper.Finalize();
        }

        [Fact]
        public void ReportsReachTraceAsWarnLines()
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                new Wrapper().GetVSSFile(file);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // A report line starts with its level and holds the args, here the file's path.
            Assert.Contains(log.ToString().Split(Environment.NewLine), line => line.StartsWith("WARN") && line.Contains(file));
        }
    }
}
