#if NET
#else
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    // The fields that NetCs9Shim.cs's constructors assign.
    internal sealed partial class NullableAttribute
    {
        public readonly byte[] NullableFlags;
    }

    internal sealed partial class NullableContextAttribute
    {
        public readonly byte Flag;
    }
}
#endif
