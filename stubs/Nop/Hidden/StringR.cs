// Stand-in for the plugin's hidden-string table: every index gives an empty string (nothing is decoded or guessed).
namespace MelveVo.Plugin.Marketplace.ManoMano
{
    public static class StringR
    {
        public static EmptyStrings B31EA9825B { get; } = new();
        public sealed class EmptyStrings
        {
            public string this[int index] => string.Empty;
        }
    }
}
