/*
 * Finds the pose folders that Program.cs passes to AddState and checks that each one in the build
 * output holds nine PNG frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace AxingDesktopCompanion.Tests {
    public class FramesTests {
        // The window's constructor runs LoadFrames before it opens: every pose folder that
        // Program.cs registers with AddState must hold exactly nine PNG frames.
        [Fact]
        public void EveryRegisteredPoseHasNinePngFramesBesideTheProgram() {
            string source = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SourcePath()), "..", "src", "Program.cs"));
            // The pattern takes the third quoted argument and allows no spaces between arguments,
            // so AddState("a","b","idle") yields "idle".
            string[] folders = Regex.Matches(source, "AddState\\(\"[^\"]*\",\"[^\"]*\",\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToArray();
            Assert.NotEmpty(folders);
            string assets = Path.Combine(AppContext.BaseDirectory, "assets", "companion81_cinematic_v15");
            foreach (string folder in folders) {
                string dir = Path.Combine(assets, folder);
                // A missing folder counts as zero frames, so the assertion names it rather than
                // throwing.
                string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "frame_*.png") : new string[0];
                Assert.True(files.Length == 9, folder + " holds " + files.Length + " frames, not 9");
                // Only the first four bytes of the PNG signature are compared.
                foreach (string file in files) Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(file).Take(4));
            }
        }

        /// <summary>
        /// CallerFilePath fills this with this test file's path as built, which anchors the path to
        /// src.
        /// </summary>
        private static string SourcePath([CallerFilePath] string path = "") { return path; }
    }
}
