using System.Reflection;
using System.Resources;
namespace Welletec.SysDiagnostic.Sender.Resources {
    public static class Strings {
        private static readonly ResourceManager Rm = new ResourceManager("Welletec.SysDiagnostic.Sender.Resources.Strings", typeof(Strings).Assembly);

        public static ResourceManager ResourceManager => Rm;

    }
}
