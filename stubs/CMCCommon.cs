// Stand-in for the maker's shared library CMCCommon: only the registry root that the shared
// components keep their settings under, HKEY_LOCAL_MACHINE\SOFTWARE\CMC.
namespace CMCCommon
{
    public static class CMCCommonDefs
    {
        private const string SharedComponentsRegistryRoot = "CMC";

        public static string GetSharedComponentsRegistryRoot()
        {
            return SharedComponentsRegistryRoot;
        }
    }
}
