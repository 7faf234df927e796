/*
 * Static wrapper that creates a new INSTALLED_PRODUCTS and returns whatever its
 * GetInstalledProducts instance method produces.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class INSTALLED_PRODUCTS_External
    {
        public static INSTALLED_PRODUCTS GetInstalledProducts()
        {
            INSTALLED_PRODUCTS installedProducts = new INSTALLED_PRODUCTS();
            return installedProducts.GetInstalledProducts();
        }
    }
}
