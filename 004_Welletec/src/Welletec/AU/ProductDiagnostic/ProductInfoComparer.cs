using System.Collections.Generic;


namespace Welletec.AU.ProductDiagnostic
{
    /// <summary>
    /// My own comparer, for use with Generic List and Dictionary
    /// </summary>
    class ProductInfoComparer : IEqualityComparer<WelletecProductInfo>
    {
        public bool Equals(WelletecProductInfo x, WelletecProductInfo y)
        {
            // Equality and hashing defer to the record's own members, so lists and dictionaries
            // use the same rule; a null x throws.
            return x.Equals(y);
        }

        public int GetHashCode(WelletecProductInfo obj)
        {
            return obj.GetHashCodeWelletecProduct();
        }
    }

}
