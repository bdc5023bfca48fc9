namespace Obnerix.Security
{
    /// <summary>
    /// Stand-in for the maker's asset key provider: the release keys are not in the source, so it
    /// hands out no key material and ReleaseAssets keeps refusing every encrypted asset.
    /// </summary>
    internal static class KeyMaterialProvider
    {
        internal static void A(out byte[] salt, out byte[] material)
        {
            salt = null;
            material = null;
        }
    }
}
