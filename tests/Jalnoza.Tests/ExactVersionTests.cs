/*
 * Tests ExactVersion: parsing four or five integers, the text of each VersionFormat, and how the
 * release type follows the patch number. It also covers blank versions and comparison and
 * equality, in which a missing patch matches any patch, plus conversion to System.Version, which
 * drops the patch.
 */
using System;
using System.Diagnostics;
using Jalnoza.ExactVersioning;
using Xunit;

namespace Jalnoza.Tests
{
    public class ExactVersionTests
    {
        [Fact]
        public void ParsesAndFormatsInEveryFormat()
        {
            // Five parts read as major, minor, patch, a fourth part and build: 1, 12, 3, 0, 45.
            var version = new ExactVersion("1.12.3.0.45");

            Assert.Equal("1.12.3.0.45", new ExactVersion(1, 12, 3, 0, 45).ToString(VersionFormat.FullProductVersion));
            // Patch 3 prints as "Point Fix 1": patch 0 is Internal, 1 is the initial release, and
            // from 2 on the fix number is patch minus 2.
            Assert.Equal("1.12 [Point Fix 1]", version.ToString());
            Assert.Equal("1.12.3", version.ToString(VersionFormat.Minimal));
            // The Chocolatey form drops the patch: 1.12.3.0.45 becomes 1.12.0.45.
            Assert.Equal("1.12.0.45", version.ToString(VersionFormat.Chocolatey));
            Assert.Equal("1.12.3.0.45", version.ToString(VersionFormat.FullProductVersion));
            // Each part is padded to six digits, so text order matches numeric order.
            Assert.Equal("000001.000012.000003.000000.000045", version.ToString(VersionFormat.Sortable));
            Assert.Equal("Point Fix 1", version.ToString(VersionFormat.ReleaseType));
            // A null FileVersionInfo yields a blank version instead of throwing.
            Assert.True(new ExactVersion((FileVersionInfo)null).IsBlank());
        }

        [Fact]
        public void FourPartVersionHasNoPatchAndPrintsItAsInitialRelease()
        {
            var version = new ExactVersion("1.12.0.45");

            // Four parts carry no patch; full product text fills in patch 1, which formats as the
            // initial release.
            Assert.Null(version.Patch);
            Assert.Equal("1.12", version.ToString());
            Assert.Equal("1.12", version.ToString(VersionFormat.Minimal));
            Assert.Equal("1.12.1.0.45", version.ToString(VersionFormat.FullProductVersion));
            Assert.Equal("Initial Release", version.ToString(VersionFormat.ReleaseType));
        }

        [Theory]
        [InlineData(0, "Internal", "1.12 [Internal]")]
        [InlineData(1, "Initial Release", "1.12")]
        [InlineData(2, "Point Fix 0", "1.12 [Point Fix 0]")]
        public void ReleaseTypeFollowsPatch(int patch, string releaseType, string forHumans)
        {
            // The build number 45 stays fixed, so only the patch drives the release type and the
            // human text.
            var version = new ExactVersion(1, 12, patch, 0, 45);

            Assert.Equal(releaseType, version.ToString(VersionFormat.ReleaseType));
            Assert.Equal(forHumans, version.ToString(VersionFormat.ForHumans));
        }

        [Theory]
        [InlineData("1.2.3")]
        [InlineData("1.2.3.4.5.6")]
        [InlineData("1.2.3-beta.4")]
        public void RejectsTextThatIsNotFourOrFiveIntegers(string text)
        {
            Assert.Throws<FormatException>(() => new ExactVersion(text));
        }

        [Fact]
        public void BlankFormatsAsNullAndUnknownFormatThrows()
        {
            // Whitespace-only text gives a blank version, which formats as null and converts to
            // 0.0.0.0.
            Assert.True(new ExactVersion(" ").IsBlank());
            Assert.Null(ExactVersion.Blank.ToString(VersionFormat.Chocolatey));
            Assert.Equal(new Version(0, 0, 0, 0), (Version)new ExactVersion(""));
            // A null reference is not blank, so IsBlank tolerates a null receiver and reports
            // false.
            Assert.False(((ExactVersion)null).IsBlank());
            // A VersionFormat value outside the enum throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ExactVersion("1.0.0.0.1").ToString((VersionFormat)99));
        }

        [Fact]
        public void ComparesAndConverts()
        {
            var older = new ExactVersion("1.12.3.0.45");
            var newer = new ExactVersion("1.12.5.0.1");

            Assert.True(older < newer);
            Assert.True(newer > older);
            Assert.True(older <= new ExactVersion(1, 12, 3, 0, 45));
            Assert.True(newer >= older);
            Assert.True(older != newer);
            Assert.True(older == new ExactVersion(1, 12, 3, 0, 45));
            Assert.True(older.Equals((object)new ExactVersion(1, 12, 3, 0, 45)));
            Assert.Equal(-1, older.CompareTo(newer));
            // Conversion to Version drops the patch, as the Chocolatey form does: 1.12.0.45.
            Assert.Equal(new Version(1, 12, 0, 45), (Version)older);
        }

        [Fact]
        public void MissingPatchMatchesAnyPatch()
        {
            var withoutPatch = new ExactVersion("1.12.0.45");
            var withPatch = new ExactVersion("1.12.7.0.45");

            // A missing patch compares equal to any patch, and the hash codes match, so the hash
            // cannot depend on the patch.
            Assert.True(withoutPatch == withPatch);
            Assert.Equal(0, withoutPatch.CompareTo(withPatch));
            Assert.Equal(withoutPatch.GetHashCode(), withPatch.GetHashCode());
            // With the patch unset on one side, the build decides: 45 is below 46, although patch
            // 7 is above 0.
            Assert.True(withPatch < new ExactVersion("1.12.0.46"));
        }

        [Fact]
        public void NullSortsFirstAndOtherTypesAreRefused()
        {
            var version = new ExactVersion("1.12.3.0.45");

            // Any version is greater than null, so null sorts first.
            Assert.Equal(1, version.CompareTo(null));
            Assert.Equal(1, version.CompareTo((object)null));
            Assert.True(null < version);
            Assert.False(version == null);
            Assert.False(version.Equals((object)"1.12.3.0.45"));
            // A string is never equal to a version, and comparing with one throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => version.CompareTo((object)"1.12.3.0.45"));
        }
    }
}
