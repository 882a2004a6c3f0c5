/*
 * Lists five scatter cache modes; Off is zero and so the default value.
 */
namespace LorviNex.Build
{
    internal enum ScatterCacheMode { Off, Strict, Shipped, Host, VerifyOnly }
}
