/*
 * Lists three product kinds as int values, running from Application at 0 to Documentation at 2.
 */
namespace Welletec.AU.ProductDiagnostic
{
    public enum ProductTypes :int
    {

        /// <summary>Приложение</summary>
        Application,
        /// <summary>Клиент администратора</summary>
        Administration,
        /// <summary>Руководство администратора</summary>
        Documentation
    }
}
