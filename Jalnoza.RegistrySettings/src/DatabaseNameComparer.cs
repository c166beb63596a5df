/*
 * Orders and matches database names by their standardized registry form, so two names that
 * standardize alike compare equal and hash alike. Comparison is ordinal on the standardized
 * strings, and GetHashCode returns 0 when standardizing yields null, which keeps Equals and
 * GetHashCode consistent for such inputs.
 */
using System;
using System.Collections.Generic;

namespace Jalnoza.RegistrySettings
{
    public class DatabaseNameComparer : IComparer<string>, IEqualityComparer<string>
    {
        private string Standardize(string name)
        {
            return ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(name);
        }

        #region Implementation of IComparer<in string>

        public int Compare(string x, string y)
        {
            return String.Compare(Standardize(x), Standardize(y), StringComparison.Ordinal);
        }

        #endregion

        #region Implementation of IEqualityComparer<in string>

        public bool Equals(string x, string y)
        {
            return String.Equals(Standardize(x), Standardize(y), StringComparison.Ordinal);
        }

        public int GetHashCode(string obj)
        {
            return Standardize(obj)?.GetHashCode() ?? 0;
        }

        #endregion
    }
}
