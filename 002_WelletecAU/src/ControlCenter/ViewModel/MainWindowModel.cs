using System.Collections.ObjectModel;
using Welletec.AU.ProductDiagnostic;

namespace Welletec.AU.ControlCenter.ViewModel
{
    /// <summary>
    /// The main window's model: the product catalogue that the Start plug-in and the launcher share,
    /// filled after start by Refresh.
    /// </summary>
    public class MainWindowModel
    {
        public WelletecProductsInfo ProductModel { get; } = new WelletecProductsInfo
        {
            Products = new ObservableCollection<WelletecProductInfo>(),
            FavoriteProducts = new ObservableCollection<WelletecProductInfo>(),
            Directories = new ObservableCollection<WelletecDirectoryInfo>()
        };
    }
}
