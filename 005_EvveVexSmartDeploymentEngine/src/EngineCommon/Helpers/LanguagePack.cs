using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Engine.Common.Helpers
{
    /// <summary>
    /// A Windows display language that a deployed machine can be set up with: its language tag,
    /// the text shown for it, and the name Windows gives the built-in administrator account in
    /// that language.
    /// </summary>
    public class LanguagePack
    {
        /// <summary>
        /// The languages that the unattended setup of a deployed machine accepts.
        /// </summary>
        public static List<LanguagePack> SupportedPacks { get; } = new List<LanguagePack>
        {
            new LanguagePack("en-US", "English (United States)", "Administrator"),
            new LanguagePack("en-GB", "English (United Kingdom)", "Administrator"),
            new LanguagePack("de-DE", "German (Germany)", "Administrator"),
            new LanguagePack("fr-FR", "French (France)", "Administrateur"),
            new LanguagePack("es-ES", "Spanish (Spain)", "Administrador"),
            new LanguagePack("it-IT", "Italian (Italy)", "Administrator"),
            new LanguagePack("pt-BR", "Portuguese (Brazil)", "Administrador"),
            new LanguagePack("ru-RU", "Russian (Russia)", "Администратор"),
            new LanguagePack("ja-JP", "Japanese (Japan)", "Administrator"),
            new LanguagePack("zh-CN", "Chinese (Simplified, China)", "Administrator")
        };

        public LanguagePack(string languageTag, string description, string adminAccountName)
        {
            LanguageTag = languageTag;
            Description = description;
            AdminAccountName = adminAccountName;
        }

        public string LanguageTag { get; }

        public string Description { get; }

        public string AdminAccountName { get; }
    }
}
