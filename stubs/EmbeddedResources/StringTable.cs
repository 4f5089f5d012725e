/*
 * Stand-in for the program's hidden string table, which is not in this repository. It decodes
 * nothing: every id gives back a placeholder made of the number alone, the same at every call.
 */
namespace EmbeddedResources
{
    public static class StringTable
    {
        public static string GetString(int id)
        {
            return "#" + id;
        }
    }
}
