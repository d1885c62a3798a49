/*
 * The rules that every job rests on: reading the manifest, ordering versions (the updater
 * check), and choosing the launcher instance.
 */
using System.Collections.Generic;
using Xunit;

namespace HomesteadUpdater.Tests
{
    public class ReleaseTests
    {
        [Fact]
        public void ParseReadsTheJarsArrayForm()
        {
            Release r = Release.Parse("{\"schema\":1,\"minecraft\":\"1.20.1\",\"jars\":["
                + "{\"mod_id\":\"a\",\"version\":\"3.1\",\"file\":\"alpha-3.1.jar\",\"sha256\":\"ABC\",\"size\":42},"
                + "{\"mod_id\":\"b\",\"file\":\"beta2.jar\",\"glob\":\"beta*.jar\"},"
                + "{\"mod_id\":\"nameless\",\"version\":\"9\"}],"
                + "\"updater\":{\"version\":\"1.0.1\",\"file\":\"u.exe\",\"sha256\":\"DEF\"}}");
            Assert.Equal(2, r.Schema);
            // The release version falls back to the first jar's.
            Assert.Equal("3.1", r.Version);
            Assert.Equal("", r.Notes);
            Assert.Equal(2, r.Jars.Count);
            Assert.Equal("alpha-*.jar", r.Jars[0].Glob);
            Assert.Equal("abc", r.Jars[0].Sha256);
            Assert.Equal(42, r.Jars[0].Size);
            Assert.Equal("beta*.jar", r.Jars[1].Glob);
            Assert.Equal("def", r.Updater.Sha256);
            Assert.False(r.Updater.IsEmpty);
        }

        [Fact]
        public void ParseReadsTheSingleJarForm()
        {
            Release r = Release.Parse("{\"mod_id\":\"homestead\",\"version\":\"1.2\",\"file\":\"homestead1.2.jar\",\"sha256\":\"AA\"}");
            Assert.Equal(1, r.Schema);
            JarEntry jar = Assert.Single(r.Jars);
            Assert.Equal("homestead*.jar", jar.Glob);
            Assert.Equal("aa", jar.Sha256);
            Assert.True(r.Updater.IsEmpty);
        }

        [Fact]
        public void VersionsOrderByNumbersThenSuffixAndDecideWhetherTheUpdaterIsNewer()
        {
            Assert.Equal(0, Release.CompareVersions("1.0", "1.0.0"));
            Assert.Equal(1, Release.CompareVersions("1.10", "1.9"));
            Assert.Equal(-1, Release.CompareVersions("2.16.0", "2.16.0-api"));
            Assert.Equal(-1, Release.CompareVersions("2.16.0-api", "2.19.8"));

            Assert.True(SelfUpdate.IsNewer(Release.Parse("{\"updater\":{\"version\":\"1.0.1\",\"file\":\"u.exe\"}}")));
            Assert.False(SelfUpdate.IsNewer(Release.Parse("{\"updater\":{\"version\":\"" + Release.Current + "\",\"file\":\"u.exe\"}}")));
            Assert.False(SelfUpdate.IsNewer(Release.Parse("{\"updater\":{\"version\":\"9.0\"}}")));
        }

        [Fact]
        public void ChooseTakesTheOneInstanceHoldingThePackOrNoneWhenItIsAmbiguous()
        {
            Instance bare = new Instance { Name = "bare" };
            Instance pack = new Instance { Name = "Pack", MatchingJars = 2 };
            Instance copy = new Instance { Name = "copy", MatchingJars = 1 };
            Assert.Same(pack, Launchers.Choose(new List<Instance> { bare, pack }, ""));
            Assert.Null(Launchers.Choose(new List<Instance> { bare, pack, copy }, ""));
            Assert.Same(copy, Launchers.Choose(new List<Instance> { bare, pack, copy }, "COPY"));
            Assert.Null(Launchers.Choose(new List<Instance> { bare, pack }, "missing"));
        }
    }
}
