/*
 * Checks that NAntBuildFile reads a build file's targets and default target and rejects malformed
 * files, and that NAntBuildRunner starts NAnt with the expected folder and arguments, a recording
 * script standing in for NAnt.
 */
using System;
using System.IO;
using System.Linq;
using NAntMenu.Core;
using Xunit;

namespace NAntMenu.Tests
{
    public class NAntBuildFileTests
    {
        static string WriteBuildFile(string xml)
        {
            string path = Path.Combine(Script.TempFolder(), "test.build");
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void ReadsTargetsAndDefaultTarget()
        {
            var buildFile = new NAntBuildFile(WriteBuildFile(
                "<project default=\"build\"><target name=\"build\" description=\"Builds it\"/><target name=\"clean\"/></project>"));

            Assert.Equal("build", buildFile.DefaultTarget.Name);
            // The default target's description is a fixed text, not its own "Builds it".
            Assert.Equal("Build the default target", buildFile.DefaultTarget.Description);
            Assert.Equal(new[] { "build", "clean" }, buildFile.Targets.Select(target => target.Name));
            // A target without a description gets one made from its name.
            Assert.Equal(new[] { "Builds it", "Execute Target \"clean\" on the file with NAnt" }, buildFile.Targets.Select(target => target.Description));
            Assert.True(buildFile.Targets.Contains("clean"));
            // Lookup by name is case-sensitive, so "Clean" is not found.
            Assert.False(buildFile.Targets.Contains("Clean"));
        }

        [Fact]
        public void RejectsOtherRootAndTargetWithoutName()
        {
            // Assert.Throws matches the exact type, so both files must throw Exception itself, not
            // a subclass.
            Assert.Throws<Exception>(() => new NAntBuildFile(WriteBuildFile("<build><target name=\"a\"/></build>")));
            Assert.Throws<Exception>(() => new NAntBuildFile(WriteBuildFile("<project><target description=\"a\"/></project>")));
        }

        [Fact]
        public void RunnerCleansTargetAndOmitsMissingOne()
        {
            string folder = Script.TempFolder();
            string buildFile = Path.Combine(folder, "test.build");
            string nant = Path.Combine(folder, "NAnt.exe");
            Script.Write(nant, Path.Combine(folder, "target"));
            // The quote and backslash are dropped from the target name, so a"b\ arrives as the
            // single argument ab.
            new NAntBuildRunner(nant, buildFile).Run("a\"b\\");
            Assert.Equal(new[] { folder, "-buildfile:" + buildFile, "ab", "-logger:NAntMenu.Logger.BuildOutputLogger" }, Script.Record(Path.Combine(folder, "target")));

            Script.Write(nant, Path.Combine(folder, "default"));
            // With no target, the argument is left out entirely, leaving NAnt to use the file's
            // default.
            new NAntBuildRunner(nant, buildFile).Run(null);
            Assert.Equal(new[] { folder, "-buildfile:" + buildFile, "-logger:NAntMenu.Logger.BuildOutputLogger" }, Script.Record(Path.Combine(folder, "default")));
        }
    }
}
