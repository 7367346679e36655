/*
 * Matches user names while ignoring case under the invariant culture. Hashing lower-cases the same
 * way, so names that compare equal share a hash.
 */
using System;
using System.Collections.Generic;

namespace APIConnectorWeb.Nancy.Users
{
    class NameEqualityComparer : IEqualityComparer<string>
    {
	    public bool Equals(string x, string y)
	    {
		    if (x == null)
			    return y == null;
		    return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
	    }

	    public int GetHashCode(string z)
	    {
		    return z.ToLowerInvariant().GetHashCode();
	    }
    }
}
