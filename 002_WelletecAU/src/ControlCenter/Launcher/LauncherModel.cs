using System.Collections.Generic;
using Welletec.AU.ProductDiagnostic;

namespace Welletec.AU.ControlCenter.Launcher
{
    /// <summary>
    /// What the launcher shows: the product catalogue shared with the main window, and the
    /// switched-on plug-ins for their express-panel commands.
    /// </summary>
    public class LauncherModel
    {
        public WelletecProductsInfo ProductModel { get; set; }
        public IEnumerable<UIPlugin> Plugins { get; set; }

        public LauncherModel(WelletecProductsInfo ProductModel, IEnumerable<UIPlugin> Plugins)
        {
            this.ProductModel = ProductModel;
            this.Plugins = Plugins;
        }
    }
}
