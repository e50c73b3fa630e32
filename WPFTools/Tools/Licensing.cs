// Stand-in for the maker's licence check. Its scheme stands nowhere in the project, so this check
// always refuses: no key, setting, date or anything else passes it.
namespace WPFTools.Tools
{
    public static class Licensing
    {
        public static bool CheckInstall(string Product)
        {
            return false;
        }
    }
}
