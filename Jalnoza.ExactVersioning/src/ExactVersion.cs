/*
 * Parses dotted product-version text of four or five integers into an immutable value, and renders
 * it in several formats chosen by VersionFormat. A four-part input leaves Patch null, and that
 * missing Patch acts as a wildcard throughout: equality accepts any Patch, ordering skips it, and
 * hashing leaves it out so that equal values hash alike. The == and != operators route through
 * object.Equals into the typed Equals, while the ordering operators go through Comparer.Default
 * into CompareTo. Blank, the all-zero value, is what empty input produces, and formatting returns
 * null for anything equal to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Jalnoza.ExactVersioning
{
    /// <summary>
    ///     ExactVersion offers top tier versioning for the platform.
    /// </summary>
    /// <remarks>
    ///     Usage:
    ///         var currentVersion = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location );
    ///         var version = new ExactVersion( currentVersion );
    ///         text += version;
    /// </remarks>
    public class ExactVersion : IComparable<ExactVersion>, IComparable, IEquatable<ExactVersion>
    {
        /// <summary>
        /// This also equals a four-part all-zero version, because a missing Patch matches any
        /// Patch; IsBlank and ToString both test against this value.
        /// </summary>
        public static readonly ExactVersion Blank = new ExactVersion( 0, 0, 0, 0, 0 );

        /// <summary>
        /// A null FileVersionInfo passes null on, which the string constructor turns into the blank
        /// version.
        /// </summary>
        public ExactVersion( FileVersionInfo dentVersion )
            : this( dentVersion?.ProductVersion )
        {
        }

        public ExactVersion( string fullVersion )
        {
            if ( string.IsNullOrWhiteSpace( fullVersion ) )
            {
                fullVersion = "0.0.0.0.0";
            }

            // A part that is not an integer makes int.Parse throw FormatException, and one beyond
            // Int32 range throws OverflowException, both before the part count is checked; for
            // example, "1.2.3-beta" fails here.
            var parsed = fullVersion.Split( '.' ).Select( int.Parse ).ToArray();

            switch ( parsed.Length )
            {
                case 5:
                    this.Major = parsed[0];
                    this.Minor = parsed[1];
                    this.Patch = parsed[2];
                    this.Schema = parsed[3];
                    this.Revision = parsed[4];
                    break;
                case 4:
                    this.Major = parsed[0];
                    this.Minor = parsed[1];
                    this.Schema = parsed[2];
                    this.Revision = parsed[3];
                    break;
                default:
                    throw new FormatException( $"Exact version ({fullVersion}) was not in the correct format (Major.Minor.Patch.Schema.Revision) or (Major.Minor.Schema.Revision)" );
            }

            // Keeps the text as given, or the all-zero default when the input was blank.
            this.RawVersion = fullVersion;
        }

        public ExactVersion( int major, int minor, int patch, int schema, int revision )
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Schema = schema;
            this.Revision = revision;

            // Text built here always has five parts, even though the other constructor may store
            // four.
            this.RawVersion = $"{major}.{minor}.{patch}.{schema}.{revision}";
        }

        private string RawVersion { get; }

        public int Major { get; }

        public int Minor { get; }

        // Nullable for creation of 4 part versions
        public int? Patch { get; }

        public int Schema { get; }

        public int Revision { get; }

        // default to a fancy print human format
        public override string ToString()
        {
            return this.ToString( VersionFormat.ForHumans );
        }

        public string ToString( VersionFormat format )
        {
            if ( this == Blank )
            {
                return null;
            }

            string result;

            switch ( format )
            {
                case VersionFormat.Minimal:
                    result = this.Patch > 1 ? $"{this.Major}.{this.Minor}.{this.Patch}" : $"{this.Major}.{this.Minor}";
                    break;
                case VersionFormat.ForHumans:
                    result = this.GetExactDisplayVersionForHumans();
                    break;

                case VersionFormat.Chocolatey:
                    result = $"{this.Major}.{this.Minor}.{this.Schema}.{this.Revision}";
                    break;

                case VersionFormat.FullProductVersion:
                    // A missing Patch prints as 1, which ReleaseType also reads as Initial
                    // Release.
                    result = $"{this.Major}.{this.Minor}.{this.Patch ?? 1}.{this.Schema}.{this.Revision}";
                    break;

                case VersionFormat.Sortable:
                    // Each part is zero-padded to six digits so that ordinal string order follows
                    // numeric order; a part longer than six digits is not cut, and then that order
                    // no longer holds.
                    result = string.Join( ".", new[]
                    {
                        this.Major, this.Minor, this.Patch ?? 1, this.Schema, this.Revision
                    }.Select( v => v.ToString().PadLeft( 6, '0' ) ) );
                    break;

                case VersionFormat.ReleaseType:
                    // Integer division pairs Patch values: 2 gives Point Fix 0, 3 and 4 give Point
                    // Fix 1, and 5 gives Point Fix 2.
                    result = this.Patch == null ? "Initial Release" :
                        this.Patch == 0 ? "Internal" :
                        this.Patch == 1 ? "Initial Release" :
                        $"Point Fix {(this.Patch - 1) / 2}";
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(format), format, null );
            }

            return result;
        }

        private string GetExactDisplayVersionForHumans()
        {
            var sb = new StringBuilder();

            // Always output Major/Minor
            sb.Append( $"{this.Major}.{this.Minor}" );

            // Never output Patch = .1
            if ( this.Patch != null && this.Patch != 1 )
            {
                // Patch 0 thus shows as "1.12 [Internal]" and Patch 5 as "1.12 [Point Fix 2]",
                // while a null Patch or Patch 1 shows only "1.12".
                sb.Append( $" [{this.ToString( VersionFormat.ReleaseType )}]" );
            }

            // Never output Schema/Revision

            return sb.ToString();
        }

        /// <summary>
        /// The conversion goes through the four-part Chocolatey text, so Patch is lost and
        /// System.Version receives Major.Minor.Schema.Revision; the blank version, which formats as
        /// null, gives 0.0.0.0.
        /// </summary>
        public static implicit operator Version( ExactVersion v )
        {
            return new Version( v.ToString( VersionFormat.Chocolatey ) ?? "0.0.0.0" );
        }

        #region Comparison and Equality

        public int CompareTo( ExactVersion other )
        {
            // If other is not a valid object reference, this instance is greater.
            if ( ReferenceEquals( this, other ) ) return 0;
            // This == ends in object.Equals, which answers a null right side without calling back
            // into this method.
            if ( other == null ) return 1;

            // begin result storage
            int majorComparison;
            int minorComparison;
            int schemaComparison;

            // Compare Major
            majorComparison = this.Major.CompareTo( other.Major );

            // If Major differ, result
            if ( majorComparison != 0 ) return majorComparison;

            // Compare Minor
            minorComparison = this.Minor.CompareTo( other.Minor );
            // If Minor differ, result
            if ( minorComparison != 0 ) return minorComparison;

            // Only compare patch if we both have it
            if ( this.Patch.HasValue && other.Patch.HasValue )
            {
                // Compare Patch
                var patchComparison = this.Patch.Value.CompareTo( other.Patch.Value );

                // If Patch differ, result
                if ( patchComparison != 0 ) return patchComparison;
            }

            // Compare Schema
            schemaComparison = this.Schema.CompareTo( other.Schema );

            // If Schema differ, result, else go for Revision
            return schemaComparison == 0 ? this.Revision.CompareTo( other.Revision ) : schemaComparison;
        }

        public int CompareTo( object obj )
        {
            // A null argument sorts before this instance; anything that is not an ExactVersion
            // throws, while subclasses pass the as cast.
            if ( obj == null ) return 1;
            if ( ReferenceEquals( this, obj ) ) return 0;
            var version = obj as ExactVersion;
            if ( version == null )
            {
                throw new ArgumentException( "Object must be of type ExactVersion" );
            }

            return CompareTo( version );
        }

        public static bool operator <( ExactVersion left, ExactVersion right )
        {
            // Comparer.Default orders null before any instance and treats two nulls as equal, so
            // null < v is true without calling CompareTo on null.
            return Comparer<ExactVersion>.Default.Compare( left, right ) < 0;
        }

        public static bool operator >( ExactVersion left, ExactVersion right )
        {
            return Comparer<ExactVersion>.Default.Compare( left, right ) > 0;
        }

        public static bool operator <=( ExactVersion left, ExactVersion right )
        {
            return Comparer<ExactVersion>.Default.Compare( left, right ) <= 0;
        }

        public static bool operator >=( ExactVersion left, ExactVersion right )
        {
            return Comparer<ExactVersion>.Default.Compare( left, right ) >= 0;
        }

        public bool Equals( ExactVersion other )
        {
            if ( other == null ) return false;
            if ( ReferenceEquals( this, other ) )
            {
                return true;
            }

            return ( this.Major == other.Major ) && ( this.Minor == other.Minor ) &&
                   ( this.Patch == other.Patch || ( this.Patch == null || other.Patch == null ) ) &&
                   ( this.Schema == other.Schema ) && ( this.Revision == other.Revision );
        }

        public override bool Equals( object obj )
        {
            if ( obj == null ) return false;
            if ( ReferenceEquals( this, obj ) ) return true;
            // An exact type match is required, so a subclass instance never equals a base instance
            // through this overload.
            return obj.GetType() == this.GetType() && this.Equals( (ExactVersion)obj );
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = this.Major;
                // Multiplying by 397 before each XOR mixes the fields, so that swapping two field
                // values usually changes the hash.
                hashCode = ( hashCode * 397 ) ^ this.Minor;
                // Patch is not hashed, a missing Patch equals any Patch
                hashCode = ( hashCode * 397 ) ^ this.Schema;
                hashCode = ( hashCode * 397 ) ^ this.Revision;
                return hashCode;
            }
        }

        public static bool operator ==( ExactVersion left, ExactVersion right )
        {
            // Static object.Equals returns true for two nulls and false for one null; otherwise it
            // calls the virtual Equals(object) above.
            return Equals( left, right );
        }

        public static bool operator !=( ExactVersion left, ExactVersion right )
        {
            return !Equals( left, right );
        }

        #endregion
    }

    public static class ExactVersionExtensions
    {
        public static bool IsBlank( this ExactVersion version )
        {
            return version != null && version == ExactVersion.Blank;
        }
    }

    /// <summary>
    /// A value outside those listed here makes ToString(VersionFormat) throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public enum VersionFormat
    {
        // 1.12     | Sales visualization, "It's legit"
        Minimal,

        // 1.12     | Display Exact Version on form, "Expected to Ship on XX/XX/XX [Minimal] [Human Dates]"
        //  (1 is Initial Release)
        // 1.12 [Point Fix 1] | All other versions
        ForHumans,

        // 1.12.0.0 | Compile Time Version for install, chocolatey needs four digit version
        Chocolatey,

        // 1.12.1.0.0   | Full Product Version
        FullProductVersion,

        // 000001.000012.000005.000000.000000 | For comparison purposes.  uses 6 digit character input
        Sortable,

        // Initial Release
        // Internal
        // Point Fix 0 | It's odd so you get the 0 release type followed by the 1
        // Point Fix 1
        ReleaseType
    }
}
