/*
 * Holds a language code with its display name, and converting an option to text yields the display
 * name.
 */
namespace DorlaZo.DesktopMac.Localization
{
    public sealed class LanguageOption
    {
        public string Code { get; }
        public string DisplayName { get; }

        public LanguageOption(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        public override string ToString() => DisplayName;
    }
}
